namespace ElbeDor.Services.Helpers;

public enum UkrainianGrammarCase
{
    /// <summary>
    /// Declaration order gives 0 to Nominative, so reordering changes the values.
    /// </summary>
    Nominative,   // Називний (хто? що?) -> Іван Іванович
    Genitive,     // Родовий (кого? чого?) -> Івана Івановича
    Dative,       // Давальний (кому? чому?) -> Івану Івановичу
    Accusative,   // Знахідний (кого? що?) -> Івана Івановича
    Instrumental  // Орудний (ким? чим?) -> Іваном Івановичем
}
