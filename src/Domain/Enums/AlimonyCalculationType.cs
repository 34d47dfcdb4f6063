namespace ElbeDor.Domain.Enums
{
    /// <summary>
    /// No 0 member, so a default-initialised value is not a valid calculation type.
    /// </summary>
    public enum AlimonyCalculationType
    {
        Percentage = 1,  // Відсоток від доходу
        FixedAmount = 2   // Тверда грошова сума
    }
}
