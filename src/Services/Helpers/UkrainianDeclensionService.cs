using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.Helpers;

/// <summary>
/// Відмінювання прізвищ, імен та по батькові у родовому, давальному, знахідному та орудному відмінках.
/// Other cases, and words no rule covers, come back unchanged. An all-capitals word gets its
/// ending in capitals.
/// </summary>
public static class UkrainianDeclensionService
{
    private const UkrainianGrammarCase G = UkrainianGrammarCase.Genitive, D = UkrainianGrammarCase.Dative, A = UkrainianGrammarCase.Accusative, I = UkrainianGrammarCase.Instrumental;

    // -ар surnames decline soft (Бондар → Бондаря) except these (Гончар → Гончара).
    private static readonly string[] HardAr = { "гончар", "комар", "макар", "захар", "назар" };
    // Male names whose і turns to о when declined: Федір → Федора.
    private static readonly string[] Alternating = { "федір", "сидір", "никифір", "яків", "прокіп", "тиміш", "антін" };

    public static string ToGenitive(Person? p, bool isPosition) => Decline(p, G, isPosition);

    public static string ToDative(Person p, bool isPosition) => Decline(p, D, isPosition);

    /// <summary>
    /// "Прізвище Ім'я По батькові" in the case. isPosition marks the addressee line of a statement
    /// ("Кому"), which is written as first name and surname in capitals, "ТАРАСУ ШЕВЧЕНКУ", as
    /// DismissalStatementDocxService writes its director line. A null person gives "".
    /// </summary>
    private static string Decline(Person? p, UkrainianGrammarCase c, bool isPosition)
    {
        if (p == null) return "";
        bool male = p.Gender != Gender.Female;
        string ln = DeclineLastName(p.LastName, male, c), fn = DeclineFirstName(p.FirstName, male, c);
        if (isPosition) return $"{fn} {ln}".ToUpper().Trim();
        return string.Join(" ", new[] { ln, fn, DeclinePatronymic(p.Patronymic, male, c) }.Where(s => s != ""));
    }

    public static string DeclineLastName(string? lastName, bool isMale, UkrainianGrammarCase c) => Apply(lastName, c, w => LastName(w, isMale, c));

    public static string DeclineFirstName(string? firstName, bool isMale, UkrainianGrammarCase c) => Apply(firstName, c, w => FirstName(w, isMale, c));

    // -ович/-йович and -івна/-ївна follow the plain noun rules.
    public static string DeclinePatronymic(string? patronymic, bool isMale, UkrainianGrammarCase c) => Apply(patronymic, c, w => Noun(w, c));

    /// <summary>
    /// A rule looks at the lower-case word and says how many letters to cut and what ending to add.
    /// Each part of a double surname is declined on its own: Нечуй-Левицький → Нечуя-Левицького.
    /// </summary>
    private static string Apply(string? s, UkrainianGrammarCase c, Func<string, (int Cut, string Add)> rule)
    {
        if (string.IsNullOrWhiteSpace(s) || c is not (G or D or A or I)) return s?.Trim() ?? "";
        return string.Join("-", s.Trim().Split('-').Select(w =>
        {
            var (cut, add) = rule(w.ToLowerInvariant());
            return w[..^cut] + (w.Length > 1 && w == w.ToUpperInvariant() ? add.ToUpperInvariant() : add);
        }));
    }

    private static (int, string) LastName(string w, bool male, UkrainianGrammarCase c)
    {
        if (male)
        {
            if (w.Length > 3 && w.EndsWith("ий")) return (2, c == D ? "ому" : c == I ? "им" : "ого");   // Грушевський → Грушевського
            // -ов/-ев/-ін surnames take -им in the instrumental: Пушкін → Пушкіним.
            if (c == I && w.Length > 4 && new[] { "ов", "ев", "єв", "ин", "ін", "їн" }.Any(w.EndsWith)) return (0, "им");
            if (w == "швець") return (4, c == D ? "евцю" : c == I ? "евцем" : "евця");
            // The е of -ець drops: Кравець → Кравця, Стрілець → Стрільця.
            if (w.Length > 4 && w.EndsWith("ець") && IsConsonant(w[^4])) return (3, (w[^4] == 'л' ? "ь" : "") + (c == D ? "цю" : c == I ? "цем" : "ця"));
            return Noun(w, c, soft: w.EndsWith("ар") && !HardAr.Contains(w));
        }
        // Adjective-like female surnames: Коцюбинська → Коцюбинської, Соловйова → Соловйової.
        if (w.Length > 4 && new[] { "ська", "цька", "зька", "ова", "ева", "єва", "іна", "їна" }.Any(w.EndsWith))
            return (1, c == G ? "ої" : c == D ? "ій" : c == I ? "ою" : "у");
        // Female surnames ending in a consonant or -о do not decline: Кравець, Шевченко.
        return w.EndsWith('а') || w.EndsWith('я') ? Noun(w, c) : (0, "");
    }

    private static (int, string) FirstName(string w, bool male, UkrainianGrammarCase c)
    {
        if (male)
            return Alternating.Contains(w) ? (2, "о" + w[^1] + (c == D ? "у" : c == I ? "ом" : "а")) : Noun(w, c, soft: w == "ігор");
        if (w == "любов") return (0, c == A ? "" : c == I ? "'ю" : "і");
        // Other female names ending in a consonant (Ірен, Кармен) do not decline.
        return w.EndsWith('а') || w.EndsWith('я') ? Noun(w, c) : (0, "");
    }

    /// <summary>
    /// Nouns in -а/-я (Микола, Ольга, Марія, Петрівна) and masculine nouns in a consonant, -о, -ь
    /// or -й (Іван, Петро, Василь, Андрій, Петрович). Persons, so the accusative of a masculine
    /// equals its genitive. The dative takes -у/-ю (Шевченку, Івану), as the HR documents write it.
    /// </summary>
    private static (int, string) Noun(string w, UkrainianGrammarCase c, bool soft = false)
    {
        if (w.Length < 2) return (0, "");
        char last = w[^1], prev = w[^2];
        if (last == 'а')
            return c switch
            {
                G => (1, "жчшщ".Contains(prev) ? "і" : "и"),
                // г, к, х turn to з, ц, с before -і: Ольга → Ользі, Українка → Українці.
                D => "гкх".Contains(prev) ? (2, "зцс"["гкх".IndexOf(prev)] + "і") : (1, "і"),
                I => (1, "жчшщ".Contains(prev) ? "ею" : "ою"),
                _ => (1, "у")
            };
        // After a vowel or an apostrophe я stands for [йа]: Марія → Марії, Солом'я → Солом'ї.
        if (last == 'я') return (1, c == A ? "ю" : "аеєиіїоуюя'’ʼ".Contains(prev) ? (c == I ? "єю" : "ї") : c == I ? "ею" : "і");
        if (last == 'о') return (1, c == D ? "у" : c == I ? "ом" : "а");
        // The instrumental takes -ем after a soft or hushing ending (Василем, Ігорем, Петровичем), -єм after й (Андрієм).
        if (last is 'ь' or 'й') return (1, c == D ? "ю" : c == I ? (last == 'й' ? "єм" : "ем") : "я");
        if (IsConsonant(last)) return (0, c == I ? (soft || "жчшщ".Contains(last) ? "ем" : "ом") : soft ? (c == D ? "ю" : "я") : (c == D ? "у" : "а"));
        return (0, "");
    }

    private static bool IsConsonant(char ch) => "бвгґджзклмнпрстфхцчшщ".Contains(ch);
}
