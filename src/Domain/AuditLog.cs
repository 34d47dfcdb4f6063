using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElbeDor.Domain;

/// <summary>
/// One row per audited change. The length limits come from the MaxLength attributes, and
/// ChangesJson is stored as unbounded text.
/// </summary>
public class AuditLog
{
    /// <summary>
    /// A long key is used for an append-style log that can grow past the int range.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Час операції (UTC).
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Email користувача, що виконав дію.
    /// </summary>
    [Required]
    [MaxLength(256)]
    public string UserEmail { get; set; } = string.Empty;

    /// <summary>
    /// ПІБ користувача, що виконав дію.
    /// </summary>
    [MaxLength(256)]
    public string UserFullName { get; set; } = string.Empty;

    /// <summary>
    /// Тип дії: Create, Update, Delete.
    /// </summary>
    [Required]
    [MaxLength(64)]
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// Тип сутності (наприклад, Employee, Counterparty, Product, PrimaryDocument).
    /// </summary>
    [Required]
    [MaxLength(128)]
    public string EntityName { get; set; } = string.Empty;

    /// <summary>
    /// Унікальний ідентифікатор/ID сутності.
    /// </summary>
    [Required]
    [MaxLength(64)]
    public string EntityId { get; set; } = string.Empty;

    /// <summary>
    /// Зрозумілий текстовий заголовок/опис сутності (наприклад, ПІБ працівника, "ТОВ Зразок").
    /// </summary>
    [MaxLength(512)]
    public string EntityTitle { get; set; } = string.Empty;

    /// <summary>
    /// JSON-масив змінених полів та значень (старих/нових).
    /// </summary>
    [Column(TypeName = "text")]
    public string? ChangesJson { get; set; }
}

/// <summary>
/// Легкий клас для серіалізації/десеріалізації JSON-масиву змін.
/// </summary>
public class AuditPropertyDiff
{
    /// <summary>
    /// Matches the JSON field names stored in AuditLog.ChangesJson. Renaming a property changes
    /// what is written and read.
    /// </summary>
    public string PropertyName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Null values let the diff represent a value being added (old null) or removed (new null).
    /// </summary>
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
}
