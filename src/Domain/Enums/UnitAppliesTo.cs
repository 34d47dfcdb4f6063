namespace ElbeDor.Domain.Enums;
/// <summary>
/// Для фільтрації одиниць виміру у випадаючому списку номенклатури:
/// якщо це "Товар", показуємо тільки ті, у яких AppliesTo == Goods або All.
/// Якщо "Послуга" — тільки ті, де AppliesTo == Services або All.
/// </summary>
public enum UnitAppliesTo
{
	/// <summary>
	/// All is 0, so a unit with an unset AppliesTo is shown for both goods and services.
	/// </summary>
	All = 0 ,// Для всіх
	Services = 1, // Тільки послуги
	Goods = 2 // Тільки товари
}
