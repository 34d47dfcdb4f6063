/*
 * Checks UkrainianDeclensionService against hand-written Ukrainian forms. One theory declines full
 * names in four grammatical cases, and one checks the short capitalised dative used for an
 * addressee line. The full-name theory goes through two paths on the same data: the whole-person
 * ToGenitive and ToDative, and the per-part Decline methods for the accusative and instrumental.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Helpers;

namespace ElbeDor.Tests;

/// <summary>
/// Needs no fixture, because the declension methods are static and take a Person or plain strings.
/// </summary>
public class DeclensionTests
{
    /// <summary>Full names in the four cases the HR documents print: genitive ("від …"), dative ("…у"), accusative ("ПРИЙНЯТИ …"), instrumental ("договору з …").</summary>
    [Theory]
    [InlineData("Шевченко Тарас Григорович", Gender.Male, "Шевченка Тараса Григоровича", "Шевченку Тарасу Григоровичу", "Шевченка Тараса Григоровича", "Шевченком Тарасом Григоровичем")]
    [InlineData("Коваленко Ольга Петрівна", Gender.Female, "Коваленко Ольги Петрівни", "Коваленко Ользі Петрівні", "Коваленко Ольгу Петрівну", "Коваленко Ольгою Петрівною")]
    [InlineData("Грушевський Михайло Сергійович", Gender.Male, "Грушевського Михайла Сергійовича", "Грушевському Михайлу Сергійовичу", "Грушевського Михайла Сергійовича", "Грушевським Михайлом Сергійовичем")]
    [InlineData("Коцюбинська Михайлина Хомівна", Gender.Female, "Коцюбинської Михайлини Хомівни", "Коцюбинській Михайлині Хомівні", "Коцюбинську Михайлину Хомівну", "Коцюбинською Михайлиною Хомівною")]
    [InlineData("Кравець Петро Васильович", Gender.Male, "Кравця Петра Васильовича", "Кравцю Петру Васильовичу", "Кравця Петра Васильовича", "Кравцем Петром Васильовичем")]
    [InlineData("Кравець Марія Василівна", Gender.Female, "Кравець Марії Василівни", "Кравець Марії Василівні", "Кравець Марію Василівну", "Кравець Марією Василівною")]
    [InlineData("Бондар Андрій Миколайович", Gender.Male, "Бондаря Андрія Миколайовича", "Бондарю Андрію Миколайовичу", "Бондаря Андрія Миколайовича", "Бондарем Андрієм Миколайовичем")]
    [InlineData("Гончар Олесь Терентійович", Gender.Male, "Гончара Олеся Терентійовича", "Гончару Олесю Терентійовичу", "Гончара Олеся Терентійовича", "Гончаром Олесем Терентійовичем")]
    [InlineData("Мельник Ігор Олегович", Gender.Male, "Мельника Ігоря Олеговича", "Мельнику Ігорю Олеговичу", "Мельника Ігоря Олеговича", "Мельником Ігорем Олеговичем")]
    [InlineData("Лисенко Микола Віталійович", Gender.Male, "Лисенка Миколи Віталійовича", "Лисенку Миколі Віталійовичу", "Лисенка Миколу Віталійовича", "Лисенком Миколою Віталійовичем")]
    [InlineData("Пушкін Федір Якович", Gender.Male, "Пушкіна Федора Яковича", "Пушкіну Федору Яковичу", "Пушкіна Федора Яковича", "Пушкіним Федором Яковичем")]
    [InlineData("Соловйова Ірина Дмитрівна", Gender.Female, "Соловйової Ірини Дмитрівни", "Соловйовій Ірині Дмитрівні", "Соловйову Ірину Дмитрівну", "Соловйовою Іриною Дмитрівною")]
    [InlineData("Нечуй-Левицький Іван Семенович", Gender.Male, "Нечуя-Левицького Івана Семеновича", "Нечую-Левицькому Івану Семеновичу", "Нечуя-Левицького Івана Семеновича", "Нечуєм-Левицьким Іваном Семеновичем")]
    [InlineData("Вовк Солом'я Іванівна", Gender.Female, "Вовк Солом'ї Іванівни", "Вовк Солом'ї Іванівні", "Вовк Солом'ю Іванівну", "Вовк Солом'єю Іванівною")]
    [InlineData("Кваша Любов Іллівна", Gender.Female, "Кваші Любові Іллівни", "Кваші Любові Іллівні", "Квашу Любов Іллівну", "Квашею Любов'ю Іллівною")]
    [InlineData("ГРУШЕВСЬКИЙ МИХАЙЛО СЕРГІЙОВИЧ", Gender.Male, "ГРУШЕВСЬКОГО МИХАЙЛА СЕРГІЙОВИЧА", "ГРУШЕВСЬКОМУ МИХАЙЛУ СЕРГІЙОВИЧУ", "ГРУШЕВСЬКОГО МИХАЙЛА СЕРГІЙОВИЧА", "ГРУШЕВСЬКИМ МИХАЙЛОМ СЕРГІЙОВИЧЕМ")]
    public void Full_names_are_declined(string name, Gender gender, string genitive, string dative, string accusative, string instrumental)
    {
        // Splits on single spaces into surname, first name and patronymic. A hyphenated surname
        // stays one part, so each row must hold exactly three space-separated words.
        var parts = name.Split(' ');
        // The gender set on the Person is what ToGenitive and ToDative see; the per-part methods
        // get it separately through the male flag.
        var p = new Person { LastName = parts[0], FirstName = parts[1], Patronymic = parts[2], Gender = gender };
        var male = gender == Gender.Male;
        // The rows cover female surnames that stay unchanged (in -ко, or ending in a consonant as
        // in Кравець), a dropped vowel (Кравець to Кравця), soft stems (Бондар to Бондаря),
        // adjectival and hyphenated surnames, an apostrophe, and an all-capital input whose forms
        // stay in capitals.
        string Decline(UkrainianGrammarCase c) => string.Join(" ", UkrainianDeclensionService.DeclineLastName(p.LastName, male, c),
            UkrainianDeclensionService.DeclineFirstName(p.FirstName, male, c), UkrainianDeclensionService.DeclinePatronymic(p.Patronymic, male, c));
        // Passing false selects the full-name genitive and dative. Passing true, as the addressee
        // theory below does, yields only the first name and surname in capitals, with the
        // patronymic dropped.
        Assert.Equal((genitive, dative, accusative, instrumental), (UkrainianDeclensionService.ToGenitive(p, false), UkrainianDeclensionService.ToDative(p, false),
            Decline(UkrainianGrammarCase.Accusative), Decline(UkrainianGrammarCase.Instrumental)));
    }

    /// <summary>The addressee line of a statement ("Директору … ТАРАСУ ШЕВЧЕНКУ"): first name and surname, dative, in capitals.</summary>
    [Theory]
    [InlineData("Шевченко", "Тарас", Gender.Male, "ТАРАСУ ШЕВЧЕНКУ")]
    [InlineData("Коваленко", "Ольга", Gender.Female, "ОЛЬЗІ КОВАЛЕНКО")]
    [InlineData("Бондар", "Андрій", Gender.Male, "АНДРІЮ БОНДАРЮ")]
    public void Addressee_line_is_dative_in_capitals(string last, string first, Gender gender, string expected) =>
        Assert.Equal(expected, UkrainianDeclensionService.ToDative(new Person { LastName = last, FirstName = first, Patronymic = "Іванович", Gender = gender }, true));
}
