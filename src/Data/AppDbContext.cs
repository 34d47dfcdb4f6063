/*
 * Maps the accounting app's entities to a PostgreSQL database. When no options are supplied and
 * the tenant has a cloud database, it connects through Npgsql using the tenant provider. Both save
 * overrides run three guards before writing: read-only viewer role, closed accounting period, and
 * archived company. The async save also records audit entries from the change tracker before the
 * write, then stores them as AuditLog rows in a second base save afterwards.
 * InitializeDatabaseAsync migrates the schema and fills the KVED and profession tables from JSON
 * files while they are empty.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace ElbeDor.Data;

public class AppDbContext : DbContext
{
    /// <summary>
    /// Audit record built in memory before the main save. It keeps the live EntityEntry so that
    /// SaveAuditLogsAsync can read the database-assigned key after the write.
    /// </summary>
    private class AuditEntryInternal
    {
        public EntityEntry Entry { get; set; } = null!;
        public string EntityName { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string UserEmail { get; set; } = string.Empty;
        public string UserFullName { get; set; } = string.Empty;
        public string EntityTitle { get; set; } = string.Empty;
        /// <summary>
        /// One diff per changed property. SaveAuditLogsAsync serialises the list into
        /// AuditLog.ChangesJson.
        /// </summary>
        public List<AuditPropertyDiff> Changes { get; set; } = new();
    }

    /// <summary>
    /// May be null when the parameterless constructor or the optional argument is used. In that
    /// case the viewer check is skipped, the audit user comes from preferences, and OnConfiguring
    /// configures no provider.
    /// </summary>
    protected readonly TenantProvider? _tenantProvider;
    /// <summary>
    /// Set only while SaveAuditLogsAsync runs. While it is set, SaveChangesAsync runs the guards
    /// and a plain base save without collecting audit entries.
    /// </summary>
    private bool _isAuditing;

    /// <summary>
    /// Must run before base.SaveChangesAsync, because a successful save marks entries Unchanged and
    /// resets their original values, which would leave nothing to diff. DetectChanges is called
    /// explicitly so the snapshot is current even when automatic change detection has been switched
    /// off, as the seed methods do.
    /// </summary>
    private List<AuditEntryInternal> CollectAuditEntries()
    {
        this.ChangeTracker.DetectChanges();
        var result = new List<AuditEntryInternal>();

        // The email comes from the tenant provider, then the "Auth_UserEmail" preference, then
        // "system@local". The full name is looked up in the other order: the preference wins over
        // the tenant's company name.
        var userEmail = _tenantProvider?.UserEmail ?? GetSafePreference("Auth_UserEmail", "system@local");
        var userFullName = GetSafePreference("Auth_FullName", _tenantProvider?.CompanyName ?? "Користувач");

        // Only these eight entity types are audited, matched by short CLR type name. Changes to
        // other types, such as PrimaryDocumentItem or StockMovement, produce no AuditLog rows.
        var auditableTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            nameof(Company),
            nameof(Employee),
            nameof(MonthlyPayroll),
            nameof(PrimaryDocument),
            nameof(BankTransaction),
            nameof(ZReport),
            nameof(Nomenclature),
            nameof(Counterparty)
        };

        foreach (var entry in this.ChangeTracker.Entries())
        {
            // AuditLog entries are skipped so that the log rows added by SaveAuditLogsAsync are
            // never audited themselves.
            if (entry.Entity is AuditLog || entry.State == EntityState.Detached || entry.State == EntityState.Unchanged)
                continue;

            var typeName = entry.Metadata.ClrType.Name;
            if (!auditableTypes.Contains(typeName))
                continue;

            var auditEntry = new AuditEntryInternal
            {
                Entry = entry,
                EntityName = TranslateEntityName(typeName),
                UserEmail = userEmail,
                UserFullName = userFullName,
                EntityTitle = GetHumanReadableTitle(entry.Entity)
            };

            bool isSoftDeleteOrRestore = false;

            foreach (var property in entry.Properties)
            {
                // Concurrency tokens, including PostgreSQL's xmin, are left out of every diff.
                if (property.Metadata.IsConcurrencyToken || property.Metadata.Name == "xmin")
                    continue;

                // A soft delete or restore is a Modified entry whose IsDeleted or IsArchived flag
                // flips. For example, IsDeleted going false→true sets the action to "В корзину".
                // The property still falls through to the diff code below, so the flag change is
                // also listed in Changes.
                if (property.Metadata.Name == "IsDeleted" || property.Metadata.Name == "IsArchived")
                {
                    // Хватаем реальную булевую переменную из сущности в памяти
                    if (entry.State == EntityState.Modified)
                    {
                        var cur = property.CurrentValue;
                        if (cur is bool currentBool && property.OriginalValue is bool originalBool && currentBool != originalBool)
                        {
                            if (currentBool == true)
                            {
                                auditEntry.Action = "В корзину";
                            }
                            else
                            {
                                auditEntry.Action = "Відновлено";
                            }
                            isSoftDeleteOrRestore = true;
                        }
                    }
                }

                // For inserts, every non-null, non-key value is recorded as a NewValue. The key is
                // skipped here because SaveAuditLogsAsync reads it after the save.
                if (entry.State == EntityState.Added)
                {
                    if (property.CurrentValue != null && !property.Metadata.IsPrimaryKey())
                    {
                        auditEntry.Changes.Add(new AuditPropertyDiff
                        {
                            PropertyName = property.Metadata.Name,
                            DisplayName = property.Metadata.Name,
                            NewValue = FormatPropertyValue(property.CurrentValue)
                        });
                    }
                }
                else if (entry.State == EntityState.Deleted)
                {
                    if (property.OriginalValue != null && !property.Metadata.IsPrimaryKey())
                    {
                        auditEntry.Changes.Add(new AuditPropertyDiff
                        {
                            PropertyName = property.Metadata.Name,
                            DisplayName = property.Metadata.Name,
                            OldValue = FormatPropertyValue(property.OriginalValue)
                        });
                    }
                }
                else if (entry.State == EntityState.Modified)
                {
                    // Only properties that are both marked modified and actually differ by
                    // object.Equals are logged. Reassigning the same value therefore adds no diff.
                    if (property.IsModified && !Equals(property.OriginalValue, property.CurrentValue))
                    {
                        auditEntry.Changes.Add(new AuditPropertyDiff
                        {
                            PropertyName = property.Metadata.Name,
                            DisplayName = property.Metadata.Name,
                            OldValue = FormatPropertyValue(property.OriginalValue),
                            NewValue = FormatPropertyValue(property.CurrentValue)
                        });
                    }
                }
            }

            // Without a flag flip, the action follows the entry state. The default branch covers
            // Modified entries and labels them "Редагування".
            if (!isSoftDeleteOrRestore)
            {
                auditEntry.Action = entry.State switch
                {
                    EntityState.Added => "Створення",
                    EntityState.Deleted => "Видалено остаточно",
                    _ => "Редагування"
                };
            }

            // Entries with no diffs are dropped unless they are a soft delete or restore. An
            // example is a Modified entry whose only modified property is a concurrency token.
            if (auditEntry.Changes.Any() || isSoftDeleteOrRestore)
            {
                result.Add(auditEntry);
            }
        }

        return result;
    }

    /// <summary>
    /// Runs only after the main save has succeeded, so the data is already committed. Every
    /// exception here is swallowed, so a failure to write the audit log never reaches the caller.
    /// </summary>
    private async Task SaveAuditLogsAsync(List<AuditEntryInternal> entries, CancellationToken cancellationToken)
    {
        _isAuditing = true;
        try
        {
            var jsonOptions = new JsonSerializerOptions { WriteIndented = false };

            foreach (var auditEntry in entries)
            {
                string entityId = "0";
                // Takes the first primary-key property only. EntityId stays "0" when there is no
                // key or its value is null.
                var primaryKeyProp = auditEntry.Entry.Properties.FirstOrDefault(p => p.Metadata.IsPrimaryKey());
                if (primaryKeyProp != null && primaryKeyProp.CurrentValue != null)
                {
                    entityId = primaryKeyProp.CurrentValue.ToString() ?? "0";
                }

                // ChangesJson is null when the diff list is empty, otherwise a compact JSON array.
                string? changesJson = auditEntry.Changes.Any()
                    ? JsonSerializer.Serialize(auditEntry.Changes, jsonOptions)
                    : null;

                var log = new AuditLog
                {
                    Timestamp = DateTime.UtcNow,
                    UserEmail = auditEntry.UserEmail,
                    UserFullName = auditEntry.UserFullName,
                    Action = auditEntry.Action,
                    EntityName = auditEntry.EntityName,
                    EntityId = entityId,
                    EntityTitle = string.IsNullOrWhiteSpace(auditEntry.EntityTitle)
                        ? $"{auditEntry.EntityName} #{entityId}"
                        : auditEntry.EntityTitle,
                    ChangesJson = changesJson
                };

                AuditLogs.Add(log);
            }

            // Calls the base method directly, so the log rows skip the guards and audit collection
            // in the SaveChangesAsync override.
            await base.SaveChangesAsync(cancellationToken);
        }
        catch (Exception)
        {
            // Ignore
        }
        finally
        {
            _isAuditing = false;
        }
    }

    /// <summary>
    /// Formats values for the diff. A null gives an empty string, and a DateTime gives "dd.MM.yyyy
    /// HH:mm". A decimal gives "N2", so 1234.5m is written with two decimals and a group separator
    /// taken from the current culture. Any other value uses ToString.
    /// </summary>
    private static string FormatPropertyValue(object? val)
    {
        if (val == null) return string.Empty;
        if (val is DateTime dt) return dt.ToString("dd.MM.yyyy HH:mm");
        if (val is decimal d) return d.ToString("N2");
        return val.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Maps each audited type name to its Ukrainian label. Any unlisted name is returned unchanged.
    /// </summary>
    private static string TranslateEntityName(string typeName)
    {
        return typeName switch
        {
            nameof(PrimaryDocument) => "Первинний документ",
            nameof(Employee) => "Працівник",
            nameof(MonthlyPayroll) => "Зарплатна відомість",
            nameof(BankTransaction) => "Банківська виписка",
            nameof(ZReport) => "Z-звіт",
            nameof(Nomenclature) => "Номенклатура",
            nameof(Company) => "Підприємство",
            nameof(Counterparty) => "Контрагент",
            _ => typeName
        };
    }

    /// <summary>
    /// Builds the log title from entity fields. Trim removes trailing spaces left by empty parts.
    /// For payroll, Month 3 is padded by D2, giving "Зарплата за 03." followed by the year. Any
    /// other type falls back to its CLR type name.
    /// </summary>
    private static string GetHumanReadableTitle(object entity)
    {
        return entity switch
        {
            PrimaryDocument doc => $"{doc.DocType} № {doc.DocNumber}".Trim(),
            Employee emp => $"Працівник {emp.FullName}".Trim(),
            MonthlyPayroll pr => $"Зарплата за {pr.Month:D2}.{pr.Year}",
            BankTransaction trx => $"Транзакція {trx.Amount:N2} ₴ ({trx.CounterpartyName})".Trim(),
            ZReport zr => $"Z-звіт від {zr.ReportDate:dd.MM.yyyy} ({zr.TotalAmount:N2} ₴)",
            Nomenclature nom => $"Товар/Послуга «{nom.Name}»",
            Company comp => $"Підприємство «{comp.DisplayTitle}»",
            Counterparty cp => $"Контрагент «{cp.Name}»",
            _ => entity.GetType().Name
        };
    }

    /// <summary>
    /// Any exception from the MAUI preference store returns defaultValue, so a failed lookup cannot
    /// stop audit collection.
    /// </summary>
    private static string GetSafePreference(string key, string defaultValue)
    {
        try
        {
            return Microsoft.Maui.Storage.Preferences.Get(key, defaultValue);
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Each set is obtained through Set&lt;T&gt;() on access. Every entity type in the model is
    /// reachable through one of these properties.
    /// </summary>
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<CompanyTaxSystemHistory> CompanyTaxSystemHistories => Set<CompanyTaxSystemHistory>();
    public DbSet<BankAccount> BankAccounts => Set<BankAccount>();
    public DbSet<CompanyOpeningBalance> CompanyOpeningBalances => Set<CompanyOpeningBalance>();
    public DbSet<BankMappingProfile> BankMappingProfiles => Set<BankMappingProfile>();
    public DbSet<Person> Persons => Set<Person>();
    public DbSet<Counterparty> Counterparties => Set<Counterparty>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<MonthlyPayroll> MonthlyPayrolls => Set<MonthlyPayroll>();
    public DbSet<GeneratedDocument> GeneratedDocuments => Set<GeneratedDocument>();
    public DbSet<VacationSchedule> VacationSchedules => Set<VacationSchedule>();
    public DbSet<SickLeave> SickLeaves => Set<SickLeave>();
    public DbSet<JobDescription> JobDescriptions => Set<JobDescription>();
    public DbSet<EmployeeOpeningBalance> EmployeeOpeningBalances => Set<EmployeeOpeningBalance>();
    public DbSet<EmployeeSalaryHistory> EmployeeSalaryHistories => Set<EmployeeSalaryHistory>();
    public DbSet<Nomenclature> Nomenclatures => Set<Nomenclature>();
    public DbSet<NomenclatureCategory> NomenclatureCategories => Set<NomenclatureCategory>();
    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<PrimaryDocument> PrimaryDocuments => Set<PrimaryDocument>();
    public DbSet<PrimaryDocumentItem> PrimaryDocumentItems => Set<PrimaryDocumentItem>();
    public DbSet<BankTransaction> BankTransactions => Set<BankTransaction>();
    public DbSet<CashFlowCategory> CashFlowCategories => Set<CashFlowCategory>();
    public DbSet<CategoryRule> CategoryRules => Set<CategoryRule>();
    public DbSet<ZReport> ZReports => Set<ZReport>();
    public DbSet<Kved> Kveds => Set<Kved>();
    public DbSet<CompanyKved> CompanyKveds => Set<CompanyKved>();
    public DbSet<Profession> Professions => Set<Profession>();
    public DbSet<UnitOfMeasure> UnitsOfMeasure => Set<UnitOfMeasure>();
    public DbSet<InflationIndex> InflationIndexes => Set<InflationIndex>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    /// <summary>
    /// Leaves _tenantProvider null, so OnConfiguring adds no database provider on this path.
    /// </summary>
    public AppDbContext() { }

    public AppDbContext(DbContextOptions options, TenantProvider? tenantProvider = null) : base(options)
    {
        _tenantProvider = tenantProvider;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Ignoring PendingModelChangesWarning keeps a mismatch between the model and the migration
        // snapshot from stopping Database.MigrateAsync.
        optionsBuilder.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
        
        // Npgsql is configured only if the caller did not already supply options and the tenant
        // has a cloud database. EnableRetryOnFailure retries transient errors up to three times
        // with at most a five-second delay. The null argument keeps the default set of transient
        // error codes.
        if (!optionsBuilder.IsConfigured && _tenantProvider != null && _tenantProvider.HasCloudTenant)
        {
            optionsBuilder.UseNpgsql(_tenantProvider.GetPostgresConnectionString(), npgsqlOptions =>
            {
                npgsqlOptions.EnableRetryOnFailure(3, TimeSpan.FromSeconds(5), null);
                npgsqlOptions.MigrationsAssembly(typeof(AppDbContext).Assembly.GetName().Name);
            });
        }
    }

    /// <summary>
    /// Brings the tenant database to the latest migration, then fills the KVED and profession
    /// classifiers while their tables are empty.
    /// </summary>
    public async Task InitializeDatabaseAsync()
    {
        await Database.MigrateAsync();

        // Seeding runs after migration so the tables exist. An empty table is the only trigger, so
        // a table with any rows is never reseeded.
        if (!await Kveds.AnyAsync())
            await SeedKvedsAsync();

        if (!await Professions.AnyAsync())
            await SeedProfessionsAsync();
    }

    /// <summary>
    /// Reads kved.json from the app package, or else from the application base directory. A code,
    /// from "Код класу" or "Code", and a name, from "Назва" or "Name", are both required. Any
    /// exception, including invalid JSON or a root that is not an array, is swallowed and leaves
    /// the table empty.
    /// </summary>
    private async Task SeedKvedsAsync()
    {
        try
        {
            string jsonContent = "";

            try
            {
                using var stream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("kved.json");
                using var reader = new StreamReader(stream);
                jsonContent = await reader.ReadToEndAsync();
            }
            catch
            {
                // Фоллбэк на файл на диске
                var filePath = System.IO.Path.Combine(AppContext.BaseDirectory, "kved.json");
                if (System.IO.File.Exists(filePath))
                {
                    jsonContent = await System.IO.File.ReadAllTextAsync(filePath);
                }
            }

            if (!string.IsNullOrWhiteSpace(jsonContent))
            {
                using var doc = JsonDocument.Parse(jsonContent);
                var list = new List<Kved>();

                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    string? code = null;
                    string? name = null;

                    if (element.TryGetProperty("Код класу", out var codeProp))
                    {
                        code = codeProp.GetString();
                    }
                    else if (element.TryGetProperty("Code", out var codeProp2))
                    {
                        code = codeProp2.GetString();
                    }

                    if (element.TryGetProperty("Назва", out var nameProp))
                    {
                        name = nameProp.GetString();
                    }
                    else if (element.TryGetProperty("Name", out var nameProp2))
                    {
                        name = nameProp2.GetString();
                    }

                    if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name))
                    {
                        list.Add(new Kved
                        {
                            Code = code.Trim(),
                            Name = name.Trim()
                        });
                    }
                }

                // Убираем дубликаты по коду (оставляем первый)
                var uniqueList = list.GroupBy(x => x.Code).Select(g => g.First()).ToList();

                if (uniqueList.Any())
                {
                    // Change detection is switched off while the batch is added, then turned back
                    // on after the save.
                    this.ChangeTracker.AutoDetectChangesEnabled = false;
                    await Kveds.AddRangeAsync(uniqueList);
                    // This goes through the SaveChangesAsync override, so the guards apply; a
                    // viewer role throws, and the outer catch swallows it. Kved is not an audited
                    // type, so no log rows are written.
                    await this.SaveChangesAsync();
                    this.ChangeTracker.AutoDetectChangesEnabled = true;
                }
            }
        }
        catch (Exception)
        {
            // Если файл не найден, просто игнорируем. 
        }
    }

            /// <summary>
            /// Works like SeedKvedsAsync with ProfessionClassifier.json, but the English keys are
            /// checked first. Only the name is required, and a missing code becomes an empty
            /// string. Duplicates are removed by the code-and-name pair, so the same name under
            /// codes "1" and "2" is kept twice.
            /// </summary>
            private async Task SeedProfessionsAsync()
            {
                try
                {
                    string jsonContent = "";

                    try
                    {
                        using var stream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("ProfessionClassifier.json");
                        using var reader = new StreamReader(stream);
                        jsonContent = await reader.ReadToEndAsync();
                    }
                    catch
                    {
                        // Фоллбэк на файл на диске
                        var filePath = System.IO.Path.Combine(AppContext.BaseDirectory, "ProfessionClassifier.json");
                        if (System.IO.File.Exists(filePath))
                        {
                            jsonContent = await System.IO.File.ReadAllTextAsync(filePath);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(jsonContent))
                    {
                        using var doc = JsonDocument.Parse(jsonContent);
                        var list = new List<Profession>();

                        foreach (var element in doc.RootElement.EnumerateArray())
                        {
                            string? code = null;
                            string? name = null;

                            if (element.TryGetProperty("Code", out var codeProp))
                            {
                                code = codeProp.GetString();
                            }
                            else if (element.TryGetProperty("Код", out var codeProp2))
                            {
                                code = codeProp2.GetString();
                            }

                            if (element.TryGetProperty("Name", out var nameProp))
                            {
                                name = nameProp.GetString();
                            }
                            else if (element.TryGetProperty("Назва", out var nameProp2))
                            {
                                name = nameProp2.GetString();
                            }

                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                list.Add(new Profession
                                {
                                    Code = code?.Trim() ?? "",
                                    Name = name.Trim()
                                });
                            }
                        }

                        var uniqueList = list.GroupBy(x => new { x.Code, x.Name }).Select(g => g.First()).ToList();

                        if (uniqueList.Any())
                        {
                            this.ChangeTracker.AutoDetectChangesEnabled = false;
                            await Professions.AddRangeAsync(uniqueList);
                            await this.SaveChangesAsync();
                            this.ChangeTracker.AutoDetectChangesEnabled = true;
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignore
                }
            }

    /// <summary>
    /// The synchronous path runs the same guards but collects no audit entries. A concurrency
    /// conflict is rethrown as an InvalidOperationException carrying the user-facing message,
    /// without the original exception as its inner exception.
    /// </summary>
    public override int SaveChanges()
    {
        ValidateViewerWritePermission();
        ValidatePeriodLock();
        ValidateCompanyNotArchived();
        try
        {
            return base.SaveChanges();
        }
        catch (DbUpdateConcurrencyException)
        {
            throw new InvalidOperationException("Увага! Цей запис щойно був змінений іншим користувачем. Ваші зміни не збережено. Будь ласка, закрийте вікно або оновіть сторінку, щоб побачити актуальні дані.");
        }
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        ValidateViewerWritePermission();
        ValidatePeriodLock();
        ValidateCompanyNotArchived();

        // In this branch the audit log is not collected. The guards and the concurrency message
        // still apply.
        if (_isAuditing)
        {
            try
            {
                return await base.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateConcurrencyException)
            {
                throw new InvalidOperationException("Увага! Цей запис щойно був змінений іншим користувачем. Ваші зміни не збережено. Будь ласка, закрийте вікно або оновіть сторінку, щоб побачити актуальні дані.");
            }
        }

        // Collected before the write, while states and original values still describe the pending
        // changes.
        var auditEntries = CollectAuditEntries();

        int result;
        try
        {
            result = await base.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            throw new InvalidOperationException("Увага! Цей запис щойно був змінений іншим користувачем. Ваші зміни не збережено. Будь ласка, закрийте вікно або оновіть сторінку, щоб побачити актуальні дані.");
        }

        // Audit rows are written by a separate save after the main one. They are not part of the
        // same transaction, and a failure while logging does not undo the committed data.
        if (auditEntries.Any())
        {
            await SaveAuditLogsAsync(auditEntries, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Blocks changes to records of archived companies. Company entries themselves are skipped, so
    /// archiving or unarchiving a company is never blocked here. Only the listed types are checked,
    /// and ids of zero or less are ignored. A PrimaryDocumentItem is checked only when its
    /// PrimaryDocument navigation is loaded.
    /// </summary>
    private void ValidateCompanyNotArchived()
    {
        var entries = this.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();

        if (!entries.Any()) return;

        var companyIdsToCheck = new HashSet<int>();

        foreach (var entry in entries)
        {
            if (entry.Entity is Company comp)
                continue;

            switch (entry.Entity)
            {
                case PrimaryDocument doc:
                    if (doc.CompanyId > 0) companyIdsToCheck.Add(doc.CompanyId);
                    break;
                case PrimaryDocumentItem item:
                    if (item.PrimaryDocument != null && item.PrimaryDocument.CompanyId > 0) companyIdsToCheck.Add(item.PrimaryDocument.CompanyId);
                    break;
                case BankTransaction trx:
                    if (trx.CompanyId > 0) companyIdsToCheck.Add(trx.CompanyId);
                    break;
                case BankAccount acc:
                    if (acc.CompanyId > 0) companyIdsToCheck.Add(acc.CompanyId);
                    break;
                case ZReport zr:
                    if (zr.CompanyId > 0) companyIdsToCheck.Add(zr.CompanyId);
                    break;
                case StockMovement sm:
                    if (sm.CompanyId > 0) companyIdsToCheck.Add(sm.CompanyId);
                    break;
                case MonthlyPayroll pr:
                    if (pr.CompanyId > 0) companyIdsToCheck.Add(pr.CompanyId);
                    break;
                case Employee emp:
                    if (emp.CompanyId > 0) companyIdsToCheck.Add(emp.CompanyId);
                    break;
                case GeneratedDocument genDoc:
                    if (genDoc.CompanyId > 0) companyIdsToCheck.Add(genDoc.CompanyId);
                    break;
                case VacationSchedule vs:
                    if (vs.CompanyId > 0) companyIdsToCheck.Add(vs.CompanyId);
                    break;
                case SickLeave sl:
                    if (sl.CompanyId > 0) companyIdsToCheck.Add(sl.CompanyId);
                    break;
                case CompanyTaxSystemHistory h:
                    if (h.CompanyId > 0) companyIdsToCheck.Add(h.CompanyId);
                    break;
                default:
                    break;
            }
        }

        if (!companyIdsToCheck.Any()) return;

        // 1. Сначала сверяемся с локальным кэшем в памяти (самый безопасный вариант для свежедобавленных компаний и разрешения нескольких операций)
        foreach (var id in companyIdsToCheck.ToList())
        {
            // A tracked company's in-memory IsArchived value decides, even if it is not yet saved.
            // Unarchiving a company in the same save therefore lets its records through.
            var localCompany = Companies.Local.FirstOrDefault(c => c.Id == id);
            if (localCompany != null)
            {
                if (localCompany.IsArchived)
                {
                    throw new InvalidOperationException($"Дія заблокована: підприємство «{localCompany.DisplayTitle}» перебуває в архіві. Зміна даних та нарахування заборонені.");
                }

                companyIdsToCheck.Remove(id);
            }
        }

        if (companyIdsToCheck.Any())
        {
            // One no-tracking query finds the first archived company among the remaining ids. For
            // a sole proprietor (Fop) with a linked person, the message uses that person's full
            // name, otherwise the company name.
            var dbComps = Companies.AsNoTracking()
                .Where(c => companyIdsToCheck.Contains(c.Id) && c.IsArchived)
                .Select(c => new { c.Name, c.CompanyType, Person = c.Person })
                .FirstOrDefault();

            if (dbComps != null)
            {
                var title = dbComps.CompanyType == CompanyType.Fop && dbComps.Person != null
                    ? dbComps.Person.FullName
                    : dbComps.Name;
                throw new InvalidOperationException($"Дія заблокована: підприємство «{title}» перебуває в архіві. Зміна даних та нарахування заборонені.");
            }
        }
    }

    /// <summary>
    /// Any pending insert, update or delete blocks the whole save for the viewer role. This runs
    /// before the other guards.
    /// </summary>
    private void ValidateViewerWritePermission()
    {
        if (_tenantProvider != null && _tenantProvider.CurrentUserRole == UserRole.Viewer)
        {
            bool hasModifications = this.ChangeTracker.Entries().Any(e =>
                e.State == EntityState.Added ||
                e.State == EntityState.Modified ||
                e.State == EntityState.Deleted);

            if (hasModifications)
            {
                throw new InvalidOperationException("Дія заблокована: користувач із роллю «Аудитор / Спостерігач» має доступ виключно для перегляду та формування звітів.");
            }
        }
    }

    /// <summary>
    /// Rejects changes dated on or before the company's PeriodLockDate, comparing dates only.
    /// Company entries are skipped, so changing the lock date itself is not checked. The company is
    /// taken from the tracked set first, and otherwise queried once per entry. Types not listed
    /// pass without a check.
    /// </summary>
    private void ValidatePeriodLock()
    {
        var entries = this.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();

        if (!entries.Any()) return;

        foreach (var entry in entries)
        {
            if (entry.Entity is Company)
                continue;

            int? companyId = null;
            DateTime? entityDate = null;

            switch (entry.Entity)
            {
                case PrimaryDocument doc:
                    companyId = doc.CompanyId;
                    // The earlier of the original and current dates is used, so moving a record
                    // out of a closed period is blocked too. For example, with the lock on the
                    // 31st of March, a document edited from the 15th of March to the 10th of April
                    // still resolves to the 15th of March and is rejected.
                    entityDate = EarlierOfOriginalDate(entry, nameof(PrimaryDocument.DocDate), doc.DocDate);
                    break;
                case BankTransaction trx:
                    companyId = trx.CompanyId;
                    entityDate = EarlierOfOriginalDate(entry, nameof(BankTransaction.TransactionDate), trx.TransactionDate);
                    break;
                case ZReport zr:
                    companyId = zr.CompanyId;
                    entityDate = EarlierOfOriginalDate(entry, nameof(ZReport.ReportDate), zr.ReportDate);
                    break;
                case StockMovement sm:
                    companyId = sm.CompanyId;
                    entityDate = sm.MovementDate;
                    break;
                case MonthlyPayroll pr:
                    companyId = pr.CompanyId;
                    // A payroll counts as dated on the last day of its month. With the lock on the
                    // 31st of March, March payroll is blocked. With the lock on the 30th, its date
                    // of the 31st is later, so it is allowed.
                    entityDate = new DateTime(pr.Year, pr.Month, DateTime.DaysInMonth(pr.Year, pr.Month), 23, 59, 59, DateTimeKind.Utc);
                    break;
                case CompanyTaxSystemHistory h:
                    companyId = h.CompanyId;
                    entityDate = h.StartDate;
                    break;
                default:
                    continue;
            }

            if (companyId != null && entityDate != null && companyId.Value > 0)
            {
                var company = Companies.Local.FirstOrDefault(c => c.Id == companyId.Value)
                              ?? Companies.AsNoTracking().FirstOrDefault(c => c.Id == companyId.Value);

                if (company != null)
                {
                    if (company.PeriodLockDate != null && entityDate.Value.Date <= company.PeriodLockDate.Value.Date)
                    {
                        throw new InvalidOperationException($"Дія заблокована: період до {company.PeriodLockDate.Value:dd.MM.yyyy} закритий для редагування.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the current date for inserts. Otherwise it returns the original date when that is
    /// earlier than the current one or when the current one is null. For example, an original of
    /// the 5th and a current of the 20th give the 5th.
    /// </summary>
    private static DateTime? EarlierOfOriginalDate(EntityEntry entry, string propertyName, DateTime? current)
    {
        if (entry.State == EntityState.Added) return current;
        var original = entry.Property(propertyName).OriginalValue;
        return original is DateTime o && (current == null || o < current.Value) ? o : current;
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        // Every DateTime and DateTime? property in the model is mapped through the two named UTC
        // converters.
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        configurationBuilder.Properties<DateTime?>().HaveConversion<NullableUtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Apply xmin row versioning concurrency token to entities
        modelBuilder.Entity<Company>().UseXminConcurrency();
        // The entities listed here use PostgreSQL xmin as a row version. A stale update on any of
        // them raises the concurrency exception that both save overrides translate into a message.
        modelBuilder.Entity<CompanyTaxSystemHistory>().UseXminConcurrency();
        modelBuilder.Entity<Employee>().UseXminConcurrency();
        modelBuilder.Entity<PrimaryDocument>().UseXminConcurrency();
        modelBuilder.Entity<PrimaryDocumentItem>().UseXminConcurrency();
        modelBuilder.Entity<MonthlyPayroll>().UseXminConcurrency();
        modelBuilder.Entity<BankTransaction>().UseXminConcurrency();
        modelBuilder.Entity<Nomenclature>().UseXminConcurrency();
        modelBuilder.Entity<StockMovement>().UseXminConcurrency();
        modelBuilder.Entity<ZReport>().UseXminConcurrency();
        modelBuilder.Entity<VacationSchedule>().UseXminConcurrency();
        modelBuilder.Entity<SickLeave>().UseXminConcurrency();
        modelBuilder.Entity<Counterparty>().UseXminConcurrency();

        modelBuilder.Entity<AuditLog>(entity =>
        {
            // These indexes support lookups of log rows by time, by entity and id, and by user.
            entity.HasIndex(a => a.Timestamp).HasDatabaseName("IX_AuditLogs_Timestamp");
            entity.HasIndex(a => new { a.EntityName, a.EntityId }).HasDatabaseName("IX_AuditLogs_Entity");
            entity.HasIndex(a => a.UserEmail).HasDatabaseName("IX_AuditLogs_UserEmail");
        });

        modelBuilder.Entity<Company>(entity =>
        {
            // TaxId and DocumentPrefix are each unique across all companies, so the database
            // rejects a second company with the same value.
            entity.HasIndex(c => c.TaxId)
                .IsUnique()
                .HasDatabaseName("IX_Companies_TaxId_Unique");

            entity.HasIndex(c => c.DocumentPrefix)
                .IsUnique()
                .HasDatabaseName("IX_Companies_DocumentPrefix_Unique");
        });

        modelBuilder.Entity<CompanyTaxSystemHistory>(entity =>
        {
            entity.HasIndex(h => new { h.CompanyId, h.StartDate }).HasDatabaseName("IX_CompanyTaxSystemHistories_Company_StartDate");
            // Deleting a company also deletes its tax-system history.
            entity.HasOne(h => h.Company).WithMany().HasForeignKey(h => h.CompanyId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<Person>(entity =>
        {
            entity.HasIndex(p => p.TaxId).IsUnique().HasDatabaseName("IX_Persons_TaxId_Unique");
        });

        modelBuilder.Entity<BankAccount>(entity =>
        {
            // An IBAN is unique across all companies, not just within one. Bank accounts are
            // deleted together with their company.
            entity.HasIndex(b => b.Iban).IsUnique().HasDatabaseName("IX_BankAccounts_Iban_Unique");
            entity.HasOne(b => b.Company).WithMany(c => c.BankAccounts).HasForeignKey(b => b.CompanyId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<BankMappingProfile>(entity =>
        {
            entity.HasIndex(p => p.CompanyId).HasDatabaseName("IX_BankMappingProfiles_CompanyId");
            entity.HasOne(p => p.Company).WithMany().HasForeignKey(p => p.CompanyId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CategoryRule>(entity =>
        {
            entity.HasOne(r => r.Category).WithMany().HasForeignKey(r => r.CategoryId).OnDelete(DeleteBehavior.Cascade);
            // Deleting a category removes its rules. Deleting a counterparty only clears the link
            // on the rule.
            entity.HasOne(r => r.Counterparty).WithMany().HasForeignKey(r => r.CounterpartyId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<NomenclatureCategory>(entity =>
        {
            entity.HasIndex(c => c.CompanyId).HasDatabaseName("IX_NomenclatureCategories_CompanyId");
            entity.HasOne(c => c.Company).WithMany().HasForeignKey(c => c.CompanyId).OnDelete(DeleteBehavior.Cascade);
            // With Restrict, a category that still has children cannot be deleted until they are
            // moved or removed.
            entity.HasOne(c => c.Parent).WithMany(p => p.Children).HasForeignKey(c => c.ParentId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Nomenclature>(entity =>
        {
            // Stored in the singular "Nomenclature" table. Deleting a category leaves its items
            // uncategorised instead of deleting them.
            entity.ToTable("Nomenclature");
            entity.HasIndex(n => new { n.CompanyId, n.CategoryId }).HasDatabaseName("IX_Nomenclature_Company_Category");
            entity.HasOne(n => n.Category).WithMany(c => c.Items).HasForeignKey(n => n.CategoryId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<PrimaryDocument>(entity =>
        {
            // Archived and deleted documents are hidden from every query unless query filters are
            // ignored. The unique number index has no filter, so a hidden document still holds its
            // number within the same company and document type.
            entity.HasQueryFilter(d => !d.IsArchived && !d.IsDeleted);
            entity.HasIndex(d => new { d.CompanyId, d.IsArchived, d.IsDeleted }).HasDatabaseName("IX_PrimaryDocuments_Company_Archived");
            entity.HasIndex(d => new { d.CompanyId, d.DocType, d.DocNumber })
                .IsUnique()
                .HasDatabaseName("IX_PrimaryDocuments_DocNumber_Unique");

            // Deleting a parent document clears the link on its child documents.
            entity.HasOne(d => d.ParentDocument).WithMany().HasForeignKey(d => d.ParentDocumentId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<PrimaryDocumentItem>(entity =>
        {
            // Document items are deleted together with their document.
            entity.HasOne(i => i.PrimaryDocument).WithMany(d => d.Items).HasForeignKey(i => i.PrimaryDocumentId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<InflationIndex>(entity =>
        {
            // At most one inflation index per year and month.
            entity.HasIndex(i => new { i.Year, i.Month })
                .IsUnique()
                .HasDatabaseName("IX_InflationIndexes_Year_Month_Unique");
        });

        modelBuilder.Entity<MonthlyPayroll>(entity =>
        {
            // At most one payroll per employee per month.
            entity.HasIndex(p => new { p.EmployeeId, p.Year, p.Month })
                .IsUnique()
                .HasDatabaseName("IX_MonthlyPayrolls_Employee_Year_Month_Unique");
        });

        modelBuilder.Entity<BankTransaction>(entity =>
        {
            // Deleted bank transactions are hidden from queries. Deleting the linked primary
            // document clears the link on the transaction.
            entity.HasQueryFilter(t => !t.IsDeleted);
            entity.HasIndex(t => new { t.CompanyId, t.IsDeleted }).HasDatabaseName("IX_BankTransactions_Company_Deleted");
            entity.HasOne(t => t.PrimaryDocument).WithMany().HasForeignKey(t => t.PrimaryDocumentId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ZReport>(entity =>
        {
            // Deleted Z-reports are hidden from queries.
            entity.HasQueryFilter(z => !z.IsDeleted);
            entity.HasIndex(z => new { z.CompanyId, z.IsDeleted }).HasDatabaseName("IX_ZReports_Company_Deleted");
        });

        modelBuilder.Entity<GeneratedDocument>(entity =>
        {
            // Deleting an employee keeps generated documents and clears their employee link.
            entity.HasOne(d => d.Employee).WithMany().HasForeignKey(d => d.EmployeeId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<CompanyOpeningBalance>(entity =>
        {
            // At most one opening balance per company.
            entity.HasIndex(b => b.CompanyId)
                .IsUnique()
                .HasDatabaseName("IX_CompanyOpeningBalances_CompanyId_Unique");
        });

        modelBuilder.Entity<EmployeeOpeningBalance>(entity =>
        {
            // At most one opening balance per employee within a company.
            entity.HasIndex(b => new { b.CompanyId, b.EmployeeId })
                .IsUnique()
                .HasDatabaseName("IX_EmployeeOpeningBalances_Emp_Unique");
        });

        modelBuilder.Entity<EmployeeSalaryHistory>(entity =>
        {
            // At most one salary-history row per employee per month.
            entity.HasIndex(b => new { b.EmployeeId, b.Year, b.Month })
                .IsUnique()
                .HasDatabaseName("IX_EmployeeSalaryHistories_Emp_Year_Month_Unique");
        });

        modelBuilder.Entity<StockMovement>(entity =>
        {
            entity.HasIndex(sm => new { sm.CompanyId, sm.WarehouseId, sm.NomenclatureId }).HasDatabaseName("IX_StockMovements_Company_Warehouse_Nomenclature");

            // A warehouse or nomenclature item cannot be deleted while stock movements reference
            // it.
            entity.HasOne(sm => sm.Warehouse)
                .WithMany()
                .HasForeignKey(sm => sm.WarehouseId)
                .OnDelete(DeleteBehavior.Restrict);

            entity.HasOne(sm => sm.Nomenclature)
                .WithMany()
                .HasForeignKey(sm => sm.NomenclatureId)
                .OnDelete(DeleteBehavior.Restrict);

            // Hard-deleting a primary document deletes its stock movements. A soft delete is only
            // an update, so it leaves them in place.
            entity.HasOne(sm => sm.PrimaryDocument)
                .WithMany()
                .HasForeignKey(sm => sm.PrimaryDocumentId)
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
