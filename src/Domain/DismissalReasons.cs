/*
 * Keeps a fixed list of six dismissal reasons. Each has an Id, a DisplayName for selection, the
 * law article, the ReasonText wording and a RequiresApplication flag. The first three require an
 * application and the last three do not. The list is static and built once. The readonly modifier
 * protects only the reference, so entries could still be added or changed at run time.
 */
namespace ElbeDor.Domain
{
    /// <summary>
    /// Типові причини звільнення з юридичним обґрунтуванням.
    /// </summary>
    public static class DismissalReasons
    {
        /// <summary>
        /// Повний список типових підстав звільнення.
        /// </summary>
        public static readonly List<DismissalReason> All = new()
        {
            new DismissalReason
            {
                // Ids are plain string keys with no uniqueness check. The six shown are distinct,
                // so a lookup by Id finds exactly one entry. ReasonText repeats the article from
                // LawArticle in parentheses, so the two must be edited together to stay
                // consistent.
                Id = "Art38",
                DisplayName = "ст. 38 — За власним бажанням",
                LawArticle = "ст. 38 КЗпП України",
                ReasonText = "за власним бажанням (ст. 38 КЗпП України)",
                RequiresApplication = true
            },
            new DismissalReason
            {
                Id = "Art36_1",
                DisplayName = "ст. 36 п. 1 — За угодою сторін",
                LawArticle = "п. 1 ч. 1 ст. 36 КЗпП України",
                ReasonText = "за угодою сторін (п. 1 ч. 1 ст. 36 КЗпП України)",
                RequiresApplication = true
            },
            new DismissalReason
            {
                Id = "Art38_Reason",
                DisplayName = "ст. 38 — За власним бажанням (з поважних причин)",
                LawArticle = "ст. 38 КЗпП України (поважна причина)",
                ReasonText = "за власним бажанням у зв'язку з виходом на пенсію / переїздом (ст. 38 КЗпП України)",
                RequiresApplication = true
            },
            new DismissalReason
            {
                Id = "Art36_2",
                DisplayName = "ст. 36 п. 2 — Закінчення строку договору",
                LawArticle = "п. 2 ч. 1 ст. 36 КЗпП України",
                ReasonText = "у зв'язку із закінченням строку трудового договору (п. 2 ч. 1 ст. 36 КЗпП України)",
                RequiresApplication = false
            },
            new DismissalReason
            {
                Id = "Art40_1",
                DisplayName = "ст. 40 п. 1 — Скорочення штату",
                LawArticle = "п. 1 ч. 1 ст. 40 КЗпП України",
                ReasonText = "у зв'язку зі скороченням чисельності та штату (п. 1 ч. 1 ст. 40 КЗпП України)",
                RequiresApplication = false
            },
            new DismissalReason
            {
                Id = "Art40_4",
                DisplayName = "ст. 40 п. 4 — За прогул",
                LawArticle = "п. 4 ч. 1 ст. 40 КЗпП України",
                ReasonText = "за прогул без поважних причин (п. 4 ч. 1 ст. 40 КЗпП України)",
                RequiresApplication = false
            }
        };
    }
}
