namespace ElbeDor.Domain
{
    /// <summary>
    /// An item of DismissalReasons.All; Id is the key stored in Employee.DismissalReason.
    /// </summary>
    public class DismissalReason
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string LawArticle { get; set; } = string.Empty;
        public string ReasonText { get; set; } = string.Empty;
        public bool RequiresApplication { get; set; }
    }
}
