/*
 * Upload step of a bank import: it keeps no data of its own and reports the chosen bank type and
 * the picked file to the parent through callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using ElbeDor.Domain;
using System.Collections.Generic;

namespace ElbeDor.Components.Features.BankStatements;

public partial class BankImportUploadStep : ComponentBase
{
    [Parameter] public bool IsLoading { get; set; }
    [Parameter] public string SelectedBankType { get; set; } = "Auto";
    [Parameter] public List<BankMappingProfile> SavedProfiles { get; set; } = new();
    [Parameter] public EventCallback<string> SelectedBankTypeChanged { get; set; }
    [Parameter] public EventCallback<InputFileChangeEventArgs> OnFileSelected { get; set; }

    private bool isDragOver = false;

    private async Task OnBankTypeChanged(ChangeEventArgs e)
    {
        // A null value from the select falls back to "Auto", the same value as the default.
        SelectedBankType = e.Value?.ToString() ?? "Auto";
        await SelectedBankTypeChanged.InvokeAsync(SelectedBankType);
    }

    private async Task HandleFileSelected(InputFileChangeEventArgs e)
    {
        // The drag flag is cleared before the parent is notified, so any drag highlight ends once
        // a file arrives.
        isDragOver = false;
        await OnFileSelected.InvokeAsync(e);
    }
}
