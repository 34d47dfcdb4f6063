namespace ElbeDor.Domain.Enums;
public enum PrimaryDocDirection
{
    /// <summary>
    /// Values correspond to the AppConstants.DocumentDirection texts.
    /// </summary>
    Outgoing = 1, // Вихідний (Видатковий)
    Incoming = 2, // Вхідний (Прибутковий)
    Internal = 3 // Внутрішній облік
}
