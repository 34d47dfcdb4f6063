/*
 * Component code that holds a list of generated documents and hands print, edit, delete and
 * create-based-on actions to the parent through callbacks. One dropdown is tracked by the open
 * document's id and placed from the click coordinates, and choosing a target type closes it before
 * raising OnCreateBasedOn.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Helpers;
using ElbeDor.Domain;
using ElbeDor.Services;
using Syncfusion.Blazor.Grids;

namespace ElbeDor.Components.Features.HrDocuments
{
    public partial class HrDocumentTable : ComponentBase
    {
        [Parameter]
        public List<GeneratedDocument> Documents { get; set; } = new();

        [Parameter] public EventCallback<(GeneratedDocument, bool)> OnPrint { get; set; }
        [Parameter] public EventCallback<GeneratedDocument> OnEdit { get; set; }
        [Parameter] public EventCallback<GeneratedDocument> OnDelete { get; set; }
        [Parameter] public EventCallback<(GeneratedDocument, DocumentType)> OnCreateBasedOn { get; set; }

        [Inject] private HrDocumentDependencyService DependencyService { get; set; } = null!;

        // Стейт дропдауну для кожної заяви
        private int? openDropdownDocId = null;
        private GeneratedDocument? selectedDocForDropdown = null;
        private double dropdownLeft = 0;
        private double dropdownTop = 0;

        /// <summary>
        /// A click on the already open document closes the menu, while a click on any other
        /// document switches to it, so at most one menu is open.
        /// </summary>
        private void ToggleDropdown(GeneratedDocument doc, MouseEventArgs e)
        {
            if (openDropdownDocId == doc.Id)
            {
                CloseDropdown();
            }
            else
            {
                openDropdownDocId = doc.Id;
                selectedDocForDropdown = doc;
                
                // Зсуваємо меню вліво-вниз від натиснутої кнопки
                dropdownLeft = Math.Max(10, e.ClientX - 280); // зліва від кнопки, щоб влазило в екран
                dropdownTop = e.ClientY + 12; // трохи нижче від курсора
            }
        }

        /// <summary>
        /// Both fields are reset together so the id and the selected document stay in step.
        /// </summary>
        private void CloseDropdown()
        {
            openDropdownDocId = null;
            selectedDocForDropdown = null;
        }

        private async Task HandleSelectBasedOn(GeneratedDocument doc, DocumentType targetType)
        {
            // The menu state is cleared before the parent's callback runs.
            CloseDropdown();
            await OnCreateBasedOn.InvokeAsync((doc, targetType));
        }
    }
}
