using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.HrDocumentAppliers;

/// <summary>
/// Updates position and salary from a transfer order, each only when the snapshot carries a value.
/// </summary>
public class TransferOrderApplier : IHrDocumentStateApplier
{
    public DocumentType SupportedType => DocumentType.TransferOrder;

    public void Apply(Employee emp, GeneratedDocument doc)
    {
        if (!string.IsNullOrEmpty(doc.SnapshotPosition))
        {
            emp.Position = doc.SnapshotPosition;
            // Profession code is replaced together with the position, so a null snapshot code
            // clears it.
            emp.ProfessionCode = doc.SnapshotProfessionCode;
        }
        if (doc.SnapshotSalary.HasValue && doc.SnapshotSalary.Value > 0)
        {
            emp.BaseSalary = doc.SnapshotSalary.Value;
            // Setting a new salary also restarts the indexation period from the transfer date.
            emp.SalaryLastIncreasedDate = doc.EffectiveDate ?? doc.CreatedAt;
        }
    }
}
