using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDor.Services.BankParsers
{
    /// <summary>
    /// Матричне представлення табличних даних будь-якого розміру.
    /// </summary>
    public class RawTableMatrix
    {
        public List<List<string>> Rows { get; set; } = new List<List<string>>();

        /// <summary>
        /// Rows may be ragged, so the width is the longest row; with no rows it is 0.
        /// </summary>
        public int TotalColumns => Rows.Count > 0 ? Rows.Max(r => r.Count) : 0;
    }
}
