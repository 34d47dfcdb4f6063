/*
 * Nomenclature kind, product or service; zero, the default value, is unnamed.
 */
namespace ElbeDor.Domain.Enums;
public enum NomenclatureType
{
    Product = 1,
    Service = 2
}
