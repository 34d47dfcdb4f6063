namespace ElbeDor.Domain.Enums;
public enum UserRole
{
    /// <summary>
    /// Starts at 1. A default-initialised 0 is not a valid role.
    /// </summary>
    Owner = 1,      // Власник
    Accountant = 2, // Бухгалтер
    Viewer = 3      // Спостерігач
}
