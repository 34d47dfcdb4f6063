/*
 * Holds a fixed in-memory list of banks, each with Mfo, Name and Edrpou, and two lookups over it.
 * FindByIban takes a six-character Mfo out of a UA IBAN and returns the first list entry with that
 * Mfo. Search returns every entry whose Mfo, Name or Edrpou contains the query. Neither method
 * changes the list. On blank input they return null or an empty list rather than throwing.
 */
namespace ElbeDor.Domain
{
    public static class BankDirectory
    {
        /// <summary>
        /// The readonly modifier fixes only the field's reference, so the List itself can still be
        /// added to or changed, and both lookups see those changes. Entries are matched in list
        /// order.
        /// </summary>
        public static readonly List<BankInfo> UkrainianBanks = new List<BankInfo>
        {
            new BankInfo { Mfo = "305299", Name = "\u0410\u0422 \u041a\u0411 \"\u041f\u0420\u0418\u0412\u0410\u0422\u0411\u0410\u041d\u041a\"", Edrpou = "14360570" },
            new BankInfo { Mfo = "322001", Name = "\u0410\u0422 \"\u0423\u041d\u0406\u0412\u0415\u0420\u0421\u0410\u041b \u0411\u0410\u041d\u041a\" (monobank)", Edrpou = "21133352" },
            new BankInfo { Mfo = "300465", Name = "\u0410\u0422 \"\u041e\u0429\u0410\u0414\u0411\u0410\u041d\u041a\"", Edrpou = "00032129" },
            new BankInfo { Mfo = "380805", Name = "\u0410\u0422 \"\u0420\u0410\u0419\u0424\u0424\u0410\u0419\u0417\u0415\u041d \u0411\u0410\u041d\u041a\"", Edrpou = "14305909" },
            new BankInfo { Mfo = "334851", Name = "\u0410\u0422 \"\u041f\u0423\u041c\u0411\"", Edrpou = "14282829" },
            new BankInfo { Mfo = "300345", Name = "\u0410\u0422 \"\u0421\u0415\u041d\u0421 \u0411\u0410\u041d\u041a\"", Edrpou = "23494714" },
            new BankInfo { Mfo = "320478", Name = "\u0410\u0411 \"\u0423\u041a\u0420\u0413\u0410\u0417\u0411\u0410\u041d\u041a\"", Edrpou = "23697280" },
            new BankInfo { Mfo = "351005", Name = "\u0410\u0422 \"\u0423\u041a\u0420\u0421\u0418\u0411\u0411\u0410\u041d\u041a\"", Edrpou = "09807750" },
            new BankInfo { Mfo = "300528", Name = "\u0410\u0422 \"\u041e\u0422\u041f \u0411\u0410\u041d\u041a\"", Edrpou = "21685166" },
            new BankInfo { Mfo = "307770", Name = "\u0410\u0422 \"\u0410-\u0411\u0410\u041d\u041a\"", Edrpou = "14360080" },
            new BankInfo { Mfo = "322313", Name = "\u0410\u0422 \"\u0423\u041a\u0420\u0415\u041a\u0421\u0406\u041c\u0411\u0410\u041d\u041a\"", Edrpou = "00032112" },
            new BankInfo { Mfo = "300614", Name = "\u0410\u0422 \"\u041a\u0420\u0415\u0414\u0406 \u0410\u0413\u0420\u0406\u041a\u041e\u041b\u042c \u0411\u0410\u041d\u041a\"", Edrpou = "14361575" },
            new BankInfo { Mfo = "325365", Name = "\u0410\u0422 \"\u041a\u0420\u0415\u0414\u041e\u0411\u0410\u041d\u041a\"", Edrpou = "09805394" },
            new BankInfo { Mfo = "339500", Name = "\u0410\u0422 \"\u0422\u0410\u0421\u041a\u041e\u041c\u0411\u0410\u041d\u041a\"", Edrpou = "09806443" },
            new BankInfo { Mfo = "313399", Name = "\u0410\u0422 \"\u0411\u0410\u041d\u041a \u041f\u0406\u0412\u0414\u0415\u041d\u041d\u0418\u0419\"", Edrpou = "20953647" },
            new BankInfo { Mfo = "380388", Name = "\u0410\u0422 \"\u041f\u0420\u0410\u0412\u0415\u041a\u0421 \u0411\u0410\u041d\u041a\"", Edrpou = "14360920" },
            new BankInfo { Mfo = "322540", Name = "\u0410\u0422 \"\u0411\u0410\u041d\u041a \u041a\u0420\u0415\u0414\u0418\u0422 \u0414\u041d\u0406\u041f\u0420\u041e\"", Edrpou = "14352772" },
            new BankInfo { Mfo = "300001", Name = "\u041d\u0410\u0426\u0406\u041e\u041d\u0410\u041b\u042c\u041d\u0418\u0419 \u0411\u0410\u041d\u041a \u0423\u041a\u0420\u0410\u0407\u041d\u0418", Edrpou = "00032106" }
        };

        public static BankInfo? FindByIban(string iban)
        {
            if (string.IsNullOrWhiteSpace(iban)) return null;
            // Spaces are stripped so a grouped IBAN still matches: "ua21 3052 99" becomes
            // "UA21305299".
            string clean = iban.Trim().Replace(" ", "").ToUpper();
            // The length check of 10 guarantees that Substring(4, 6) has six characters to read,
            // so a shorter UA string returns null instead of throwing.
            if (clean.StartsWith("UA") && clean.Length >= 10)
            {
                // Skips the country code and the two characters after it, so "UA21305299" yields
                // "305299". An Mfo with no list entry gives null.
                string mfo = clean.Substring(4, 6);
                return UkrainianBanks.FirstOrDefault(b => b.Mfo == mfo);
            }
            return null;
        }

        public static List<BankInfo> Search(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return new List<BankInfo>();
            // Only the query and Name are lowercased, while Mfo and Edrpou are compared as stored.
            // A match anywhere inside a value counts, so "30" hits every Mfo that contains 30.
            string q = query.Trim().ToLower();
            return UkrainianBanks.Where(b => b.Mfo.Contains(q) || b.Name.ToLower().Contains(q) || b.Edrpou.Contains(q)).ToList();
        }
    }
}
