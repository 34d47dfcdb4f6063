/*
 * Applies a salary increase only when the snapshot salary is positive. It sets the new salary and
 * its date, then offsets any fixed indexation by the size of the raise.
 */
using System;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.HrDocumentAppliers;

public class SalaryIncreaseOrderApplier : IHrDocumentStateApplier
{
    public DocumentType SupportedType => DocumentType.SalaryIncreaseOrder;

    public void Apply(Employee emp, GeneratedDocument doc)
    {
        if (doc.SnapshotSalary.HasValue && doc.SnapshotSalary.Value > 0)
        {
            var oldSalary = emp.BaseSalary;
            var newSalary = doc.SnapshotSalary.Value;
            // For example, with an old salary of 10000, a new one of 10500 and an indexation of
            // 800, the raise is 500 and the indexation drops to 300. A raise of 1000 or more
            // clears it.
            var increaseAmount = newSalary - oldSalary;
            var increaseDate = doc.EffectiveDate ?? doc.CreatedAt;
            
            emp.BaseSalary = newSalary;
            emp.SalaryLastIncreasedDate = increaseDate;

            // A lower or equal new salary still updates salary and date but leaves the indexation
            // untouched.
            if (increaseAmount > 0 && emp.FixedIndexationAmount > 0)
            {
                if (increaseAmount >= emp.FixedIndexationAmount)
                {
                    // Офіційне підвищення перекрило індексацію
                    emp.FixedIndexationAmount = 0m;
                }
                else
                {
                    // Часткове перекриття
                    emp.FixedIndexationAmount = Math.Round(emp.FixedIndexationAmount - increaseAmount, 2, MidpointRounding.AwayFromZero);
                }
            }
        }
    }
}
