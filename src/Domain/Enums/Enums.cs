namespace ElbeDor.Domain.Enums;


public enum Gender
{
    /// <summary>
    /// No 0 member, so a default-initialised value is not a valid gender.
    /// </summary>
    Male = 1,        // Чоловік
    Female = 2       // Жінка
}

public enum PassportType
{
    /// <summary>
    /// Booklet stores a series plus a number. The other types store only a number.
    /// </summary>
    IdCard = 1,      // ID-картка
    Booklet = 2,     // Книжечка (Серія + Номер)
    Foreign = 3      // Закордонний паспорт
}
