/*
 * Applies a hire order. Position, profession code, salary and work rate are copied from the
 * document snapshot only where it holds a value.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.HrDocumentAppliers;

public class HireOrderApplier : IHrDocumentStateApplier
{
    public DocumentType SupportedType => DocumentType.HireOrder;

    public void Apply(Employee emp, GeneratedDocument doc)
    {
        emp.HasOrder = true;
        // The order date is always the creation date, while the hire date prefers the effective
        // date.
        emp.OrderDate = doc.CreatedAt;
        emp.HireDate = doc.EffectiveDate ?? doc.CreatedAt;
        emp.Position = doc.SnapshotPosition ?? emp.Position;
        emp.ProfessionCode = doc.SnapshotProfessionCode ?? emp.ProfessionCode;
        emp.BaseSalary = doc.SnapshotSalary ?? emp.BaseSalary;
        emp.WorkRate = doc.SnapshotWorkRate ?? emp.WorkRate;
        
        // ВАЖЛИВО: Періодичність індексації починається з дати прийому.
        emp.SalaryLastIncreasedDate = emp.HireDate;
        // Clearing the fixed indexation starts the new employee with no indexation carried over.
        emp.FixedIndexationAmount = 0m;
    }
}
