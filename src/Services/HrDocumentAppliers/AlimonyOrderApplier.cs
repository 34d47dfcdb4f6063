/*
 * Marks an employee as paying alimony, using the document's effective date as the start, or its
 * creation date when none is given.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.HrDocumentAppliers;

public class AlimonyOrderApplier : IHrDocumentStateApplier
{
    public DocumentType SupportedType => DocumentType.AlimonyOrder;

    public void Apply(Employee emp, GeneratedDocument doc)
    {
        emp.HasAlimony = true;
        emp.AlimonyStartDate = doc.EffectiveDate ?? doc.CreatedAt;
    }
}
