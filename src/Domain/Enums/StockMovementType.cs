namespace ElbeDor.Domain.Enums;

/// <summary>
/// Типи операцій, що впливають на складський та загальний залишок.
/// </summary>
public enum StockMovementType
{
    /// <summary>
    /// Receipt, surplus and transfer-in increase stock. Issue, write-off and transfer-out decrease
    /// it.
    /// </summary>
    InitialBalance = 1, // Стартовий залишок
    GoodsReceipt = 2, // Прихід на склад
    GoodsIssue = 3, // Видаток зі складу
    WriteOff = 4, // Списання
    Surplus = 5, // Оприбуткування надлишків
    TransferIn = 6, // Переміщення на склад
    TransferOut = 7  // Переміщення зі складу
}
