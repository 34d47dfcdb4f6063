/*
 * Declares the inputs of a Blazor component that takes a month's payroll list and timesheet flag
 * from its parent and raises calculate, clear, save and print callbacks back to it.
 */
using ElbeDor.Domain;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;

namespace ElbeDor.Components.Features.Payroll.Salary
{
    public partial class PayrollAdvanceTab : ComponentBase
    {
        /// <summary>
        /// Starts as an empty list, so it is non-null when the parent does not set it.
        /// </summary>
        [Parameter] public List<MonthlyPayroll> Payrolls { get; set; } = new();
        [Parameter] public int Year { get; set; }
        [Parameter] public string MonthName { get; set; } = "";
        [Parameter] public bool IsTimesheetReady { get; set; }

        [Parameter] public EventCallback OnCalculate { get; set; }
        [Parameter] public EventCallback OnClear { get; set; }
        [Parameter] public EventCallback OnSave { get; set; }
        /// <summary>
        /// Unlike the other callbacks, this one passes a bool to the parent's handler.
        /// </summary>
        [Parameter] public EventCallback<bool> OnPrint { get; set; }
    }
}
