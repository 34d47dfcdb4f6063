namespace ElbeDor.Domain.Enums;

public enum CounterpartyType
{
    /// <summary>
    /// Values match the order of AppConstants.CounterpartyTypes texts.
    /// </summary>
    Fop = 1,           // Фізична особа-підприємець
    LegalEntity = 2,   // Юридична особа (ТОВ, ПП тощо)
    Individual = 3     // Фізична особа (звичайний громадянин, напр. клієнт майстерні)
}
