/*
 * Decides whether HR documents may be created, edited or deleted for an employee by looking at
 * which of that employee's non-cancelled documents already exist in a supplied list. Each method
 * filters that list by employee id, ignoring cancelled entries even if the list holds them. It
 * returns a pair of a flag and a Ukrainian message, where the message is null when the action is
 * allowed. Extra facts the list cannot show, such as the dismissal article, a registered vacation
 * or a linked vacation, come in as parameters from the caller. Nothing is stored between calls, so
 * the result depends only on the arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElbeDor.Domain;

namespace ElbeDor.Services
{
    /// <summary>
    /// Stateless rule checker: the caller passes in every fact, and nothing is read from a
    /// database.
    /// </summary>
    public class HrDocumentDependencyService
    {
        /// <summary>
        /// Checks the employee first, then builds presence flags from the list and applies the
        /// per-type rule for the requested document type; the checks run in a fixed order, so the
        /// first failing rule supplies the message.
        /// </summary>
        public (bool CanCreate, string Reason) CanCreate(DocumentType type, Employee? employee, IReadOnlyList<GeneratedDocument> activeDocs, DismissalReason? dismissalReason = null, bool hasPendingVacation = false)
        {
            if (employee == null) return (false, "Працівника не обрано.");

            // Each flag asks whether at least one matching document exists, not how many, so two
            // hire orders give the same result as one.
            bool hasHireApp = activeDocs.Any(d => d.EmployeeId == employee.Id && d.Type == DocumentType.HireApplication && !d.IsCancelled);
            bool hasHireOrder = activeDocs.Any(d => d.EmployeeId == employee.Id && d.Type == DocumentType.HireOrder && !d.IsCancelled);
            bool hasDismissalApp = activeDocs.Any(d => d.EmployeeId == employee.Id && d.Type == DocumentType.DismissalApplication && !d.IsCancelled);
            bool hasDismissalOrder = activeDocs.Any(d => d.EmployeeId == employee.Id && d.Type == DocumentType.DismissalOrder && !d.IsCancelled);
            bool hasAlimonyOrder = activeDocs.Any(d => d.EmployeeId == employee.Id && d.Type == DocumentType.AlimonyOrder && !d.IsCancelled);
            bool hasMobilizationOrder = activeDocs.Any(d => d.EmployeeId == employee.Id && d.Type == DocumentType.MobilizationOrder && !d.IsCancelled);

            // Within each case the missing-prerequisite check comes before the already-dismissed
            // check, so an employee with neither a hire order nor a dismissal order gets the "not
            // hired" message.
            switch (type)
            {
                case DocumentType.HireApplication:
                    if (hasHireOrder) return (false, "Працівник вже прийнятий на роботу офіційним наказом.");
                    return (true, null);

                case DocumentType.HireOrder:
                    // With no hire application and an existing hire order, this line returns the
                    // missing-application message before the duplicate-order check is reached.
                    if (!hasHireApp) return (false, "Працівник ще не подав Заяву про прийняття на роботу.");
                    if (hasHireOrder) return (false, "Працівник вже прийнятий на роботу офіційним наказом.");
                    return (true, null);

                case DocumentType.EmploymentContract:
                    // Either hire document is enough, and an existing contract does not block a
                    // second one.
                    if (!hasHireApp && !hasHireOrder) return (false, "Для укладення трудового договору необхідна Заява або Наказ про прийняття.");
                    return (true, null);

                case DocumentType.SalaryIncreaseOrder:
                case DocumentType.TransferOrder:
                    if (!hasHireOrder) return (false, "Працівник ще не оформлений наказом про прийняття.");
                    if (hasDismissalOrder) return (false, "Працівника вже звільнено. Кадрові зміни заблоковано.");
                    return (true, null);

                case DocumentType.VacationApplication:
                case DocumentType.UnpaidVacationApplication:
                    if (!hasHireOrder) return (false, "Працівник ще не прийнятий на роботу офіційним наказом.");
                    if (hasDismissalOrder) return (false, "Працівника звільнено. Оформлення відпустки заблоковано.");
                    return (true, null);

                case DocumentType.VacationOrder:
                case DocumentType.UnpaidVacationOrder:
                    // Active employee means hired by order and not yet dismissed by order; both
                    // conditions share one message.
                    if (!hasHireOrder || hasDismissalOrder) return (false, "Оформити наказ на відпустку можна лише для діючого співробітника.");
                    // The caller computes hasPendingVacation from the vacation register; its
                    // default of false refuses the order when the caller does not pass it.
                    if (!hasPendingVacation) return (false, $"Оформлення не знайдено! Спочатку зареєструйте відпустку за цією заявою у розділі «Відпустки та лікарняні».");
                    return (true, null);

                case DocumentType.MobilizationOrder:
                    if (!hasHireOrder) return (false, "Неможливо увільнити неоформленого працівника.");
                    if (hasDismissalOrder) return (false, "Працівника вже звільнено.");
                    // Only one non-cancelled mobilization order may exist per employee; a
                    // suspension order has no such limit.
                    if (hasMobilizationOrder) return (false, "Наказ про увільнення у зв'язку з військовою службою вже діє для цього працівника.");
                    return (true, null);

                case DocumentType.SuspensionContractOrder:
                    if (!hasHireOrder) return (false, "Неможливо призупинити трудовий договір неоформленого працівника.");
                    if (hasDismissalOrder) return (false, "Працівника вже звільнено.");
                    return (true, null);

                case DocumentType.DismissalApplication:
                    if (!hasHireOrder) return (false, "Працівник не оформлений наказом про прийняття.");
                    if (hasDismissalOrder) return (false, "Працівник вже звільнений наказом.");
                    return (true, null);

                case DocumentType.DismissalOrder:
                    if (!hasHireOrder) return (false, "Неможливо звільнити неоформленого працівника.");
                    if (hasDismissalOrder) return (false, "Працівник уже звільнений наказом.");
                    // A null reason, or one whose RequiresApplication is false, skips this check;
                    // only a reason that requires it and no dismissal application present refuses
                    // the order, naming the article by its DisplayName.
                    if (dismissalReason?.RequiresApplication == true && !hasDismissalApp)
                        return (false, $"Для статті «{dismissalReason.DisplayName}» обов'язкова наявність Заяви про звільнення.");
                    return (true, null);

                case DocumentType.AlimonyOrder:
                    if (!hasHireOrder) return (false, "Працівник ще не прийнятий на роботу офіційним наказом.");
                    if (hasDismissalOrder) return (false, "Працівника звільнено. Наказ про аліменти заблоковано.");

                    // Only AlimonyDocNumber on the employee card is checked, and a whitespace-only
                    // value counts as empty.
                    bool hasAlimonyDetails = !string.IsNullOrWhiteSpace(employee.AlimonyDocNumber);
                    if (!hasAlimonyDetails)
                        return (false, "У картці працівника не заповнено реквізити виконавчого листа. Внесіть номер та одержувача у вкладці «4. Утримання та аліменти».");

                    return (true, null);

                case DocumentType.AlimonyStopOrder:
                    // Only an existing alimony order is required here; hire and dismissal state
                    // are not checked for a stop order.
                    if (!hasAlimonyOrder) return (false, "Неможливо видати наказ про припинення: наказ про утримання аліментів не знайдено.");
                    return (true, null);

                // Types without a case, such as the certificates, are always allowed once an
                // employee is chosen.
                default:
                    return (true, null);
            }
        }

        /// <summary>
        /// Locks an application once a document that builds on it exists for the same employee;
        /// every other type stays editable.
        /// </summary>
        public (bool CanEdit, string Reason) CanEdit(GeneratedDocument doc, IReadOnlyList<GeneratedDocument> activeDocs)
        {
            if (doc.Type == DocumentType.HireApplication)
            {
                // Any other non-cancelled hire order or contract for the employee counts, whatever
                // its Id relative to this application.
                bool hasSuccessor = activeDocs.Any(d => d.EmployeeId == doc.EmployeeId && d.Id != doc.Id &&
                    (d.Type == DocumentType.HireOrder || d.Type == DocumentType.EmploymentContract) && !d.IsCancelled);

                if (hasSuccessor) return (false, "Редагування заборонено: на підставі цієї заяви вже видано Наказ або Трудовий договір.");
            }
            else if (doc.Type == DocumentType.VacationApplication || doc.Type == DocumentType.UnpaidVacationApplication)
            {
                // An order follows an application only once its vacation is registered, so only an
                // order registered after this application can stand on it.
                bool hasSuccessor = activeDocs.Any(d => d.EmployeeId == doc.EmployeeId && d.Id > doc.Id &&
                    (d.Type == DocumentType.VacationOrder || d.Type == DocumentType.UnpaidVacationOrder) && !d.IsCancelled);

                if (hasSuccessor) return (false, "Редагування заборонено: на підставі цієї заяви вже видано Наказ про надання відпустки.");
            }
            else if (doc.Type == DocumentType.DismissalApplication)
            {
                // Same idea for dismissal: any other non-cancelled dismissal order for the
                // employee locks the application.
                bool hasSuccessor = activeDocs.Any(d => d.EmployeeId == doc.EmployeeId && d.Id != doc.Id &&
                    d.Type == DocumentType.DismissalOrder && !d.IsCancelled);

                if (hasSuccessor) return (false, "Редагування заборонено: за цією заявою вже проведено Наказ про звільнення.");
            }
            // Reached when no successor was found or the type has no edit rule.
            return (true, null);
        }

        /// <summary>
        /// Refuses deletion while a later document for the same employee depends on this one; the
        /// message names the first dependent found, taken in list order.
        /// </summary>
        public (bool CanDelete, string Reason) CanDelete(GeneratedDocument doc, IReadOnlyList<GeneratedDocument> activeDocs, bool hasLinkedVacation = false)
        {
            // Built once and shared by every branch: the employee's other non-cancelled documents,
            // excluding this one by Id.
            var empDocs = activeDocs.Where(d => d.EmployeeId == doc.EmployeeId && d.Id != doc.Id && !d.IsCancelled).ToList();

            if (doc.Type == DocumentType.HireApplication)
            {
                // A contract counts as a dependent as well, so a hire application with only a
                // contract still cannot be deleted.
                var dependent = empDocs.FirstOrDefault(d => d.Type == DocumentType.HireOrder || d.Type == DocumentType.EmploymentContract);
                if (dependent != null) return (false, $"Неможливо видалити Заяву про прийняття № {doc.DocumentNumber}: на її основі діє «{dependent.DocumentName} № {dependent.DocumentNumber}». Спочатку видаліть цей наказ.");
            }
            else if (doc.Type == DocumentType.VacationApplication || doc.Type == DocumentType.UnpaidVacationApplication)
            {
                // As in CanEdit, an order registered before this application belongs to an earlier one.
                var dependentOrder = empDocs.FirstOrDefault(d => d.Id > doc.Id && (d.Type == DocumentType.VacationOrder || d.Type == DocumentType.UnpaidVacationOrder));
                if (dependentOrder != null)
                    return (false, $"Неможливо видалити Заяву № {doc.DocumentNumber}: на її основі вже створено «{dependentOrder.DocumentName} № {dependentOrder.DocumentNumber}». Спочатку видаліть Наказ.");

                // Checked after the order check, so when both hold the message about the order is
                // the one returned.
                if (hasLinkedVacation)
                    return (false, $"Неможливо видалити Заяву № {doc.DocumentNumber}: за нею вже зареєстровано відпустку в розділі «Відпустки та лікарняні». Спочатку скасуйте її там.");
            }
            else if (doc.Type == DocumentType.HireOrder)
            {
                // Any of these types blocks deleting the hire order, including a dismissal
                // application; an alimony stop order or a suspension order is not in the list.
                var dummyReason = empDocs.FirstOrDefault(d => d.Type == DocumentType.SalaryIncreaseOrder ||
                                                              d.Type == DocumentType.TransferOrder ||
                                                              d.Type == DocumentType.VacationOrder ||
                                                              d.Type == DocumentType.UnpaidVacationOrder ||
                                                              d.Type == DocumentType.MobilizationOrder ||
                                                              d.Type == DocumentType.DismissalOrder ||
                                                              d.Type == DocumentType.DismissalApplication ||
                                                              d.Type == DocumentType.AlimonyOrder);
                if (dummyReason != null) return (false, $"Неможливо видалити Наказ про прийняття № {doc.DocumentNumber}: за працівником зареєстровано «{dummyReason.DocumentName} № {dummyReason.DocumentNumber}». Спочатку видаліть наступні накази.");
            }
            else if (doc.Type == DocumentType.AlimonyOrder)
            {
                // An alimony order stays while any non-cancelled stop order exists for the
                // employee.
                var stopOrder = empDocs.FirstOrDefault(d => d.Type == DocumentType.AlimonyStopOrder);
                if (stopOrder != null) return (false, "Неможливо видалити Наказ про утримання аліментів: зареєстровано Наказ про припинення утримання № " + stopOrder.DocumentNumber + ". Спочатку видаліть його.");
            }
            else if (doc.Type == DocumentType.DismissalApplication)
            {
                // Like CanEdit, any non-cancelled dismissal order for the employee blocks deletion
                // of the application.
                var dummyOrder = empDocs.FirstOrDefault(d => d.Type == DocumentType.DismissalOrder);
                if (dummyOrder != null) return (false, $"Неможливо видалити Заяву № {doc.DocumentNumber}: за нею вже видано Наказ про звільнення № {dummyOrder.DocumentNumber}. Спочатку видаліть Наказ.");
            }

            // Types without a rule, and rules with no dependent found, allow deletion.
            return (true, null);
        }
    }
}
