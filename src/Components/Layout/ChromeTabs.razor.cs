/*
 * Renders a horizontal strip of browser-style tabs from the parent's Tabs list and reports clicks
 * and closes back through OnNavigate and OnCloseTab. A left mouse-down on a tab starts a drag,
 * entering another tab while dragging moves the dragged entry in place within that same list, and
 * releasing or leaving the strip ends the drag. Middle-click and the close button both close a
 * tab, but only while more than one tab exists. After the first render a script turns vertical
 * wheel movement over the strip into horizontal scrolling.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElbeDor.Models;
using ElbeDor.Services;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;

namespace ElbeDor.Components.Layout
{
    public class ChromeTabs : ComponentBase
    {
        [Parameter] public List<TabInfo> Tabs { get; set; } = new();
        [Parameter] public string CurrentUrl { get; set; } = "/";
        [Parameter] public EventCallback<string> OnNavigate { get; set; }
        [Parameter] public EventCallback<TabInfo> OnCloseTab { get; set; }

        [Inject] private IJSRuntime JS { get; set; } = default!;

        private ElementReference tabsContainerRef;

        /// <summary>
        /// Position in Tabs of the tab being dragged, or -1 when no drag is active; kept in step
        /// with the list as it is reordered.
        /// </summary>
        private int dragIndex = -1;
        private bool isDragging = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "chrome-tabs-container");
            builder.AddAttribute(2, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, StopDrag));
            builder.AddAttribute(3, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, StopDrag));
            builder.AddElementReferenceCapture(4, value => tabsContainerRef = value);

            for (int i = 0; i < Tabs.Count; i++)
            {
                var index = i;
                var tab = Tabs[i];
                // A tab counts as active when its Url matches CurrentUrl ordinally, ignoring case.
                bool isActive = string.Equals(CurrentUrl, tab.Url, StringComparison.OrdinalIgnoreCase);
                bool isDragged = isDragging && dragIndex == index;
                // A blank or whitespace title falls back to NavMenuRegistry.GetTitle for the tab's
                // URL.
                string title = string.IsNullOrWhiteSpace(tab.Title) ? NavMenuRegistry.GetTitle(tab.Url) : tab.Title;

                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "chrome-tab " + (isActive ? "active" : "") + " " + (isDragged ? "dragging" : ""));
                builder.AddAttribute(7, "title", title);
                builder.AddAttribute(8, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleMouseDown(e, index, tab)));
                builder.AddAttribute(9, "onpointerenter", EventCallback.Factory.Create<PointerEventArgs>(this, () => OnPointerEnter(index)));
                builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync(tab.Url)));
                // Suppresses the browser's default action for auxiliary-button clicks, so
                // middle-click only closes the tab through HandleMouseDown.
                builder.AddEventPreventDefaultAttribute(11, "onauxclick", true);
                // Keying by tab Id lets the renderer move existing tab elements when the list is
                // reordered instead of rewriting their contents.
                builder.SetKey(tab.Id);

                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "chrome-tab-title");
                builder.AddContent(14, title);
                builder.CloseElement();

                if (Tabs.Count > 1)
                {
                    builder.OpenElement(15, "button");
                    builder.AddAttribute(16, "type", "button");
                    builder.AddAttribute(17, "class", "chrome-tab-close");
                    builder.AddAttribute(18, "title", "Закрити вкладку (або клік коліщатком)");
                    // Stopping propagation keeps the close click from also reaching the tab's
                    // onclick, which would navigate to the tab being closed.
                    builder.AddEventStopPropagationAttribute(19, "onclick", true);
                    builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCloseTab.InvokeAsync(tab)));
                    builder.AddMarkupContent(21, "<i class=\"bi bi-x\"></i>");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Add mouse wheel scroll support
                await JS.InvokeVoidAsync("eval", @"
                (function() {
                    const el = document.querySelector('.chrome-tabs-container');
                    if (el) {
                        el.addEventListener('wheel', (e) => {
                            if (e.deltaY !== 0) {
                                e.preventDefault();
                                el.scrollLeft += e.deltaY;
                            }
                        }, { passive: false });
                    }
                })()
            ");
            }
        }

        // ==========================================
        // СИСТЕМА ПЕРЕТЯГУВАННЯ (DRAG & DROP)
        // ==========================================
        
        private async Task HandleMouseDown(MouseEventArgs e, int index, TabInfo tab)
        {
            // Button 0 is the primary button: it only arms the drag, and the tab's own onclick
            // still handles navigation.
            if (e.Button == 0) // Лівий клік
            {
                isDragging = true;
                dragIndex = index;
            }
            else if (e.Button == 1) // Коліщатко - закриття вкладки
            {
                if(Tabs.Count > 1)
                {
                    await OnCloseTab.InvokeAsync(tab);
                }
            }
        }

        private void OnPointerEnter(int targetIndex)
        {
            // Moves the dragged tab to the entered position. For tabs A, B, C with A dragged onto
            // C: removing index 0 gives B, C, inserting at 2 gives B, C, A, and dragIndex becomes
            // 2. Because the handler runs through an EventCallback bound to this component, the
            // component re-renders afterward.
            if (isDragging && dragIndex >= 0 && dragIndex != targetIndex)
            {
                var item = Tabs[dragIndex];
                Tabs.RemoveAt(dragIndex);
                Tabs.Insert(targetIndex, item);
                dragIndex = targetIndex; // Оновлюємо поточний індекс свідомо для миттєвої зміни
            }
        }

        /// <summary>
        /// Wired to both pointerup and pointerleave on the container, so a drag also ends when the
        /// pointer leaves the strip.
        /// </summary>
        public void StopDrag()
        {
            isDragging = false;
            dragIndex = -1;
        }
    }
}
