/*
 * Plain data holder for a bank's Mfo, Name and Edrpou values.
 */
namespace ElbeDor.Domain;

public class BankInfo
{
    public string Mfo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Edrpou { get; set; } = string.Empty;
}
