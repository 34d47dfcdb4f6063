/*
 * Sets the cash rounding step; RoundTo1Hryvnia is the zero default.
 */
namespace ElbeDor.Domain.Enums;
public enum CashRoundingType
{
    RoundTo1Hryvnia = 0,
    RoundTo50Kopecks = 1
}
