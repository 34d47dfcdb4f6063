/*
 * Turns a decimal sum into Ukrainian words for hryvnias followed by two-digit kopecks, e.g. 1234.5
 * gives "Одна тисяча двісті тридцять чотири гривні 50 копійок". Amounts are rounded to two places
 * away from zero, and the sign is dropped through Math.Abs. The whole part is split into
 * three-digit groups. TripleToWords spells each group, and GetDeclension picks the scale word's
 * form from the group's last two digits. Units are feminine for hryvnias and thousands and
 * masculine for plain numbers.
 */
using System;
using System.Text;

namespace ElbeDor.Services.Helpers;

public static class AmountToUkrainianWords
{
    public static string ToWords(decimal amount) => Convert(amount);

    private static readonly string[] UnitsMasculine = { "", "один", "два", "три", "чотири", "п'ять", "шість", "сім", "вісім", "дев'ять" };
    private static readonly string[] UnitsFeminine = { "", "одна", "дві", "три", "чотири", "п'ять", "шість", "сім", "вісім", "дев'ять" };
    private static readonly string[] Teens = { "десять", "одинадцять", "дванадцять", "тринадцять", "чотирнадцять", "п'ятнадцять", "шістнадцять", "сімнадцять", "вісімнадцять", "дев'ятнадцять" };
    private static readonly string[] Tens = { "", "десять", "двадцять", "тридцять", "сорок", "п'ятдесят", "шістдесят", "сімдесят", "вісімдесят", "дев'яносто" };
    private static readonly string[] Hundreds = { "", "сто", "двісті", "триста", "чотириста", "п'ятсот", "шістсот", "сімсот", "вісімсот", "дев'ятсот" };

    public static string Convert(decimal amount)
    {
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        // Values under half a kopeck round to zero here and get this fixed phrase instead of going
        // through the word builders.
        if (amount == 0) return "Нуль гривень 00 копійок";

        string hryvniasWords = GetHryvniasInWords(amount);
        string kopecks = GetKopecksString(amount);
        // The kopeck string is always two digits, 00 to 99, so parsing it back gives the count
        // that selects the noun form: 21 gives "копійка" and 12 gives "копійок".
        string kopecksWord = GetDeclension(int.Parse(kopecks), "копійка", "копійки", "копійок");

        return $"{hryvniasWords} {kopecks} {kopecksWord}";
    }

    public static string GetHryvniasInWords(decimal amount)
    {
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        if (amount == 0) return "Нуль гривень";

        long hryvniasCount = (long)Math.Truncate(Math.Abs(amount));
        // The full amount is passed, and the builder truncates it again, so kopecks never affect
        // the words. Feminine units make 1 and 2 read "одна" and "дві" to agree with "гривня".
        string numberWords = GetNumberInWordsInternal(amount, feminineUnits: true); 
        
        // Only the last two digits decide the form: 1234 becomes 34, giving "гривні", and 111
        // becomes 11, giving "гривень".
        string ending = GetDeclension((int)(hryvniasCount % 100), "гривня", "гривні", "гривень");
        return $"{numberWords} {ending}";
    }

    public static string GetNumberInWords(decimal amount)
    {
        // Uses masculine units, so 2 reads "Два" rather than the "Дві" used for money.
        return GetNumberInWordsInternal(amount, feminineUnits: false);
    }

    private static string GetNumberInWordsInternal(decimal amount, bool feminineUnits)
    {
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        if (amount == 0) return "Нуль";

        long absValue = (long)Math.Truncate(Math.Abs(amount));
        StringBuilder sb = new();

        // Reached when the amount is between zero and one, e.g. 0.5. Its whole part is zero, so
        // Convert yields "Нуль гривень 50 копійок".
        if (absValue == 0)
        {
            sb.Append("нуль");
        }
        else
        {
            // Мільярди
            long billions = (absValue / 1_000_000_000) % 1000;
            if (billions > 0)
            {
                sb.Append(TripleToWords((int)billions, false)).Append(" ");
                sb.Append(GetDeclension((int)billions, "мільярд", "мільярди", "мільярдів")).Append(" ");
            }

            // Мільйони
            long millions = (absValue / 1_000_000) % 1000;
            if (millions > 0)
            {
                sb.Append(TripleToWords((int)millions, false)).Append(" ");
                sb.Append(GetDeclension((int)millions, "мільйон", "мільйони", "мільйонів")).Append(" ");
            }

            // Тисячі
            long thousands = (absValue / 1000) % 1000;
            if (thousands > 0)
            {
                // Thousands use feminine units whatever the caller's flag is, as in "одна тисяча"
                // and "дві тисячі".
                sb.Append(TripleToWords((int)thousands, true)).Append(" ");
                sb.Append(GetDeclension((int)thousands, "тисяча", "тисячі", "тисяч")).Append(" ");
            }

            // Сотні, десятки, одиниці
            long units = absValue % 1000;
            if (units > 0)
            {
                sb.Append(TripleToWords((int)units, isFeminine: feminineUnits));
            }
        }

        string result = sb.ToString().Trim();
        // Capitalises only the first letter of the joined phrase.
        return char.ToUpper(result[0]) + result.Substring(1);
    }

    public static string GetKopecksString(decimal amount)
    {
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        long absValue = (long)Math.Truncate(Math.Abs(amount));
        // The amount is already rounded to two places, so the fraction times 100 is a whole number
        // from 0 to 99. For example, 12.07 gives 7, which is formatted as "07".
        int kopecks = (int)Math.Round((Math.Abs(amount) - absValue) * 100, MidpointRounding.AwayFromZero);
        return kopecks.ToString("D2");
    }

    /// <summary>
    /// Spells a value from 0 to 999. Zero yields an empty string, which is why callers skip zero
    /// groups.
    /// </summary>
    private static string TripleToWords(int number, bool isFeminine)
    {
        StringBuilder sb = new();

        int hundreds = number / 100;
        int tensAndUnits = number % 100;
        int tens = tensAndUnits / 10;
        int units = tensAndUnits % 10;

        if (hundreds > 0) sb.Append(Hundreds[hundreds]).Append(" ");

        // Ten to nineteen are a single word from Teens indexed by the units digit, so 115 gives
        // "сто п'ятнадцять" with no separate units word.
        if (tens == 1)
        {
            sb.Append(Teens[units]).Append(" ");
        }
        else
        {
            if (tens > 1) sb.Append(Tens[tens]).Append(" ");
            if (units > 0) sb.Append((isFeminine ? UnitsFeminine : UnitsMasculine)[units]).Append(" ");
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Endings 11 to 19 take form5. Otherwise a last digit of 2 to 4 takes form2, 1 takes form1,
    /// and anything else takes form5. So 21 gives form1, 23 gives form2, 13 gives form5 and 0 gives
    /// form5.
    /// </summary>
    private static string GetDeclension(int number, string form1, string form2, string form5)
    {
        int n100 = Math.Abs(number) % 100;
        int n10 = n100 % 10;

        if (n100 > 10 && n100 < 20) return form5;
        if (n10 > 1 && n10 < 5) return form2;
        if (n10 == 1) return form1;
        return form5;
    }
}
