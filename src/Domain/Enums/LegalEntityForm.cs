/*
 * Legal entity form codes 1 to 6, with Other fixed at 99.
 */
namespace ElbeDor.Domain.Enums;

public enum LegalEntityForm
{
    Tov = 1,
    Pp = 2,
    Fg = 3,
    At = 4,
    Go = 5,
    Bo = 6,
    Other = 99
}
