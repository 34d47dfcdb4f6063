namespace ElbeDor.Domain.Enums;

public enum HrDocumentStatus
{
    /// <summary>
    /// Starts at 1. A default-initialised 0 is not a valid status.
    /// </summary>
    Created = 1, // Сформовано
    Signed = 2, // Підписано / Затверджено
    Cancelled = 3 // Скасовано
}
