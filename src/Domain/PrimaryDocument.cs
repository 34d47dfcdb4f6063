/*
 * Data model for a primary business document and its line items, plus a fixed catalogue of display
 * settings for each document type. A PrimaryDocument refers to its company, counterparty, optional
 * bank account and optional parent document through an id and a nullable navigation property. It
 * holds stored money totals and copies of party details, and owns a list of PrimaryDocumentItem
 * rows that point back to it by PrimaryDocumentId. Its DocType string is meant to be a key of
 * PrimaryDocumentTypes, whose Get method turns any key into a PrimaryDocumentTypeInfo with number
 * prefix, direction, CSS classes and default unit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Domain
{
    public class PrimaryDocument : ISoftDeletable
    {
        public int Id { get; set; }

        // Тип документа (з довідника PrimaryDocumentTypes)
        public string DocType { get; set; } = PrimaryDocumentTypes.Invoice;

        // Стосунок до касс/банку: Вихідна (Sale), Вхідна (Purchase), Внутрішня (Internal)
        public PrimaryDocDirection Direction { get; set; } = PrimaryDocDirection.Outgoing;

        // Головна Компанія (Наша) та Контрагент
        public int CompanyId { get; set; }
        public Company? Company { get; set; }

        public int CounterpartyId { get; set; }
        public Counterparty? Counterparty { get; set; }

        // Прив'язка до банківського рахунку нашої фірми (для знань ПДВ IBAN є обов'язковим)
        public int? BankAccountId { get; set; }
        public BankAccount? BankAccount { get; set; }

        // Зв'язок з Документом-підставою (наприклад Акт на основі Рахунку)
        public int? ParentDocumentId { get; set; }
        /// <summary>
        /// This is a self-reference to another PrimaryDocument. A null ParentDocumentId means the
        /// document has no basis document.
        /// </summary>
        public PrimaryDocument? ParentDocument { get; set; }

        // Додаткові реквізити (на основі чого складено документ, номер договору)
        public string? BasisDocumentText { get; set; }
        public string? ContractNumber { get; set; }
        public DateTime? ContractDate { get; set; }

        // Номер і Дата
        public string DocNumber { get; set; } = string.Empty;
        /// <summary>
        /// DocDate starts as the local date at construction, while CreatedAt uses UTC time, so the
        /// two can fall on different calendar days near midnight.
        /// </summary>
        public DateTime DocDate { get; set; } = DateTime.Today;

        // Телеб'ється для обліку ПДВ у касах і Журналі обліку ПДВ
        [Column(TypeName = "decimal(18,2)")]
        public decimal SubTotal { get; set; } = 0.00m; // Сума до знижки

        public DiscountType DiscountType { get; set; } = DiscountType.Percentage; // Знижка на весь документ
        /// <summary>
        /// decimal(18,2) gives these database columns two fractional digits. The discount
        /// percentage uses the same scale as the money amounts.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal DiscountPercent { get; set; } = 0.00m;

        [Column(TypeName = "decimal(18,2)")]
        public decimal DiscountAmount { get; set; } = 0.00m;

        [Column(TypeName = "decimal(18,2)")]
        public decimal VatAmount { get; set; } = 0.00m; // Сума ПДВ

        /// <summary>
        /// SubTotal, DiscountAmount, VatAmount and TotalAmount are stored values. Nothing in this
        /// class recomputes them from Items, so code that changes the items must also update these
        /// totals.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal TotalAmount { get; set; } = 0.00m; // Загальна сума до сплати

        public bool HasVat { get; set; } // Є платником ПДВ у документі

        // Статус документа
        public PrimaryDocStatus Status { get; set; } = PrimaryDocStatus.Formed;

        // Рядки документа
        public List<PrimaryDocumentItem> Items { get; set; } = new List<PrimaryDocumentItem>();

        // Службові квитанції
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // Знімок даних компанії та рахунку на момент друку
        public string? SnapshotCompanyName { get; set; }
        public string? SnapshotCompanyTaxId { get; set; }
        public string? SnapshotCompanyAddress { get; set; }
        /// <summary>
        /// The snapshot fields are separate strings, not linked to Company, BankAccount or
        /// Counterparty, so they keep their values after those records change. They stay null until
        /// something fills them explicitly.
        /// </summary>
        public string? SnapshotAccountIban { get; set; }
        public string? SnapshotAccountBankName { get; set; }

        // Знімок даних Контрагента на момент друку
        public string? SnapshotCounterpartyName { get; set; }
        public string? SnapshotCounterpartyTaxId { get; set; }
        public string? SnapshotCounterpartyAddress { get; set; }

        // Архіватор
        public bool IsArchived { get; set; } = false;
        /// <summary>
        /// IsArchived and ArchivedAt are set independently, and nothing here ties the timestamp to
        /// the flag. The same holds for IsDeleted and DeletedAt.
        /// </summary>
        public DateTime? ArchivedAt { get; set; }

        // Soft-delete native support (Корзина)
        public bool IsDeleted { get; set; } = false;
        public DateTime? DeletedAt { get; set; }
    }

    /// <summary>
    /// One row of a PrimaryDocument, linked back by PrimaryDocumentId; the parent's Items list
    /// holds the same rows from the other side.
    /// </summary>
    public class PrimaryDocumentItem
    {
        public int Id { get; set; }

        public int PrimaryDocumentId { get; set; }
        public PrimaryDocument? PrimaryDocument { get; set; }

        // Зв'язок із складом та ВЕД довідниками
        public int? NomenclatureId { get; set; }
        public Nomenclature? Nomenclature { get; set; }

        // Номенклатурний код ДК 021:2015 (додаткове дзеркало)
        public string? ClassifierCode { get; set; }

        // Додаткові пункти без складу (якщо послуга введена вручну)
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Name and Unit are stored on the row itself, so a row can exist with NomenclatureId left
        /// null.
        /// </summary>
        public string Unit { get; set; } = "шт";
        /// <summary>
        /// Quantity keeps three fractional digits, one more than Price and the amounts, so a
        /// quantity such as 1.125 is kept exactly while money stays at two digits.
        /// </summary>
        [Column(TypeName = "decimal(18,3)")]
        public decimal Quantity { get; set; } = 1m;

        [Column(TypeName = "decimal(18,2)")]
        public decimal Price { get; set; } = 0.00m; // Ціна за одиницю (з ПДВ якщо платник включено)

        // Знижка рядка
        public DiscountType DiscountType { get; set; } = DiscountType.Percentage;
        [Column(TypeName = "decimal(18,2)")]
        public decimal DiscountPercent { get; set; } = 0.00m;
        [Column(TypeName = "decimal(18,2)")]
        public decimal DiscountAmount { get; set; } = 0.00m;
        /// <summary>
        /// LineTotal is stored, not computed here from Quantity times Price. The row's discount
        /// fields sit beside it, and this class does not apply them to it.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal LineTotal { get; set; } = 0.00m; // Сума рядка до знижки
    }

    // Константи типів
    public class PrimaryDocumentTypeInfo
    {
        /// <summary>
        /// Key must equal a DocType value for Get to return this entry; the match is exact and
        /// case-sensitive.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string NumberPrefix { get; set; } = "ДК";
        public PrimaryDocDirection DefaultDirection { get; set; } = PrimaryDocDirection.Outgoing;
        public string BadgeClass { get; set; } = "bg-secondary text-white";
        public string IconClass { get; set; } = "bi-file-earmark-text";
        public string DefaultUnit { get; set; } = "шт";
    }

    public static class PrimaryDocumentTypes
    {
        public const string Invoice = "Рахунок-фактура";
        public const string Act = "Акт виконаних робіт";
        public const string Waybill = "Видаткова накладна";
        public const string PurchaseInvoice = "Прибуткова накладна";
        public const string Inventory = "Акт інвентаризації";

        /// <summary>
        /// The catalogue holds the five built-in types, each keyed by one of the constants above,
        /// and Get scans it in this order.
        /// </summary>
        public static readonly List<PrimaryDocumentTypeInfo> All = new List<PrimaryDocumentTypeInfo>
        {
            new PrimaryDocumentTypeInfo { Key = Invoice, DisplayName = "📄 Рахунок-фактура", NumberPrefix = "РХ", DefaultDirection = PrimaryDocDirection.Outgoing, BadgeClass = "bg-primary text-white", IconClass = "bi-receipt", DefaultUnit = "шт" },
            new PrimaryDocumentTypeInfo { Key = Act, DisplayName = "📑 Акт наданих послуг / робіт", NumberPrefix = "АКТ", DefaultDirection = PrimaryDocDirection.Outgoing, BadgeClass = "bg-info text-dark", IconClass = "bi-file-earmark-check", DefaultUnit = "послуга" },
            new PrimaryDocumentTypeInfo { Key = Waybill, DisplayName = "📦 Видаткова накладна (Товари)", NumberPrefix = "ВН", DefaultDirection = PrimaryDocDirection.Outgoing, BadgeClass = "bg-warning text-dark", IconClass = "bi-box-seam", DefaultUnit = "шт" },
            new PrimaryDocumentTypeInfo { Key = PurchaseInvoice, DisplayName = "📥 Прибуткова накладна (Купівля)", NumberPrefix = "ПН", DefaultDirection = PrimaryDocDirection.Incoming, BadgeClass = "bg-purple text-white border border-purple", IconClass = "bi-arrow-down-left-square", DefaultUnit = "шт" },
            new PrimaryDocumentTypeInfo { Key = Inventory, DisplayName = "📋 Акт інвентаризації (Переоблік)", NumberPrefix = "ІНВ", DefaultDirection = PrimaryDocDirection.Internal, BadgeClass = "bg-dark text-white", IconClass = "bi-clipboard-check", DefaultUnit = "шт" }
        };

        public static PrimaryDocumentTypeInfo Get(string key)
        {
            // This is an ordinal string comparison, and the first entry whose Key equals key wins.
            // A null key matches nothing because every Key here is non-null.
            var item = All.FirstOrDefault(t => t.Key == key);
            if (item == null)
            {
                // An unknown key gets a new fallback object on every call, and that object is not
                // added to All. A non-null key becomes both Key and DisplayName: Get("X") gives
                // Key "X", prefix "ДК" and Outgoing direction. A null key gets a different
                // placeholder text for each of the two.
                item = new PrimaryDocumentTypeInfo
                {
                    Key = key ?? "Невідомий",
                    DisplayName = key ?? "Кастомний документ",
                    NumberPrefix = "ДК",
                    DefaultDirection = PrimaryDocDirection.Outgoing,
                    BadgeClass = "bg-secondary text-white",
                    IconClass = "bi-file-earmark",
                    DefaultUnit = "шт"
                };
            }
            return item;
        }
    }
}
