/*
 * Contract for a bank statement parser, identified by BankKey, that parses raw file bytes.
 */
using System.Threading.Tasks;

namespace ElbeDor.Services.BankParsers
{
    public interface IBankStatementParser
    {
        string BankKey { get; }
        Task<ParseStatementResult> ParseAsync(byte[] fileBytes);
    }
}
