using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Syncfusion.Blazor.Grids;

namespace ElbeDor.Components.Features.Documents
{
    public partial class DocumentRegisterTable : ComponentBase
    {
        /// <summary>Прапорець перегляду корзини.</summary>
        [Parameter] public bool ShowArchived { get; set; }

        /// <summary>Сирий список первинних документів.</summary>
        [Parameter] public List<PrimaryDocument> Documents { get; set; } = new();

        /// <summary>Подія виклику редагування документа.</summary>
        [Parameter] public EventCallback<PrimaryDocument> OnEdit { get; set; }

        /// <summary>Подія виклику м'якого видалення документа.</summary>
        [Parameter] public EventCallback<PrimaryDocument> OnDelete { get; set; }

        /// <summary>Подія виклику відновлення з корзини.</summary>
        [Parameter] public EventCallback<PrimaryDocument> OnRestore { get; set; }

        /// <summary>Подія виклику остаточного видалення документа.</summary>
        [Parameter] public EventCallback<PrimaryDocument> OnHardDelete { get; set; }

        /// <summary>Подія виклику генерації та друку документа (Excel або PDF).</summary>
        [Parameter] public EventCallback<(PrimaryDocument Document, bool IsPdf)> OnPrint { get; set; }

        /// <summary>Подія створення нового документа на підставі існуючого.</summary>
        [Parameter] public EventCallback<(PrimaryDocument Doc, string TargetType)> OnCreateBasedOn { get; set; }

        // Стани для кастомного випадаючого списку (Dropdown Menu)
        private int? openDropdownDocId;
        /// <summary>
        /// Both the id and the document must be set for the menu and its overlay to render; closing
        /// clears them together.
        /// </summary>
        private PrimaryDocument? selectedDocForDropdown;
        private double dropdownLeft;
        private double dropdownTop;

        private void ToggleDropdown(PrimaryDocument doc, MouseEventArgs e)
        {
            // Clicking the same document's button again closes the menu instead of reopening it.
            if (openDropdownDocId == doc.Id)
            {
                CloseDropdown();
            }
            else
            {
                openDropdownDocId = doc.Id;
                selectedDocForDropdown = doc;
                // The menu is 220px wide and opens to the left of the cursor; e.g. a click at
                // X=150 gives 150-220=-70, clamped to 10 so the menu stays on screen.
                dropdownLeft = Math.Max(10, e.ClientX - 220);
                // Opens 12px below the click point so the menu does not cover the lightning
                // button.
                dropdownTop = e.ClientY + 12;
            }
        }

        private void CloseDropdown()
        {
            openDropdownDocId = null;
            selectedDocForDropdown = null;
        }

        private async Task HandleSelectBasedOn(PrimaryDocument doc, string targetType)
        {
            // Closes the menu before invoking the callback, so it does not stay open while the new
            // document is being created.
            CloseDropdown();
            await OnCreateBasedOn.InvokeAsync((doc, targetType));
        }
    }
}
