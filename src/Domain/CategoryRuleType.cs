namespace ElbeDor.Domain
{
    /// <summary>
    /// Starts at 1. A default-initialised 0 is not a valid rule type.
    /// </summary>
    public enum CategoryRuleType
    {
        // Умова за словами у призначенні платежу
        ByKeyword = 1,      
        // Умова за контрагентом
        ByCounterparty = 2  
    }
}
