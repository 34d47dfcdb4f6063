/*
 * Clears the alimony flag and records the end date, which is the effective date, or the creation
 * date when none is given.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.HrDocumentAppliers;

public class AlimonyStopOrderApplier : IHrDocumentStateApplier
{
    public DocumentType SupportedType => DocumentType.AlimonyStopOrder;

    public void Apply(Employee emp, GeneratedDocument doc)
    {
        emp.HasAlimony = false;
        emp.AlimonyEndDate = doc.EffectiveDate ?? doc.CreatedAt;
    }
}
