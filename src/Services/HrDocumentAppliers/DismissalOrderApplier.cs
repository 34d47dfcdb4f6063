/*
 * Marks the employee as dismissed and sets the dismissal date from the effective or creation date.
 * A default reason is used when the document gives none.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.HrDocumentAppliers;

public class DismissalOrderApplier : IHrDocumentStateApplier
{
    public DocumentType SupportedType => DocumentType.DismissalOrder;

    public void Apply(Employee emp, GeneratedDocument doc)
    {
        emp.HasDismissalOrder = true;
        emp.DismissalDate = doc.EffectiveDate ?? doc.CreatedAt;
        emp.DismissalReason = doc.DismissalReasonText ?? "Звільнений";
    }
}
