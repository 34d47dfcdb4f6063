/*
 * Renders a fixed-width sidebar listing folder categories with item counts, above them an "all
 * items" row and, when needed, an "uncategorized" row, and below them a switch for including
 * subfolders. The parent supplies the tree, selection state and counts as parameters and receives
 * every user action through event callbacks. The only state this component changes is the
 * IsExpanded flag on the nodes it is given. OnParametersSet and ToggleNodeExpand both flatten the
 * tree into visibleTreeNodes, a depth-first list of nodes that are reachable through expanded
 * parents, each paired with its depth. BuildRenderTree walks that list to draw indented rows.
 */
namespace ElbeDor.Components.Features.Nomenclature;

public class NomenclatureTreeSidebar : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Each sequence number belongs to a fixed position in this method, so Blazor's diff can match
    /// elements between renders. Rows inside the folder loop reuse the same numbers for every node.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "nom-tree-sidebar");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "nom-tree-card card p-2 h-100 d-flex flex-column");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "d-flex justify-content-between align-items-center px-2 py-2 mb-1 border-bottom");
        __builder.AddAttribute(6, "style", "border-color: var(--card-border) !important;");
        __builder.AddMarkupContent(7, "<span class=\"nom-sidebar-header-title\"><i class=\"bi bi-folder2-open me-1.5\" style=\"color: var(--warning, #fbbc04);\"></i> Категорії\r\n            </span>\r\n            ");
        __builder.OpenElement(8, "button");
        __builder.AddAttribute(9, "type", "button");
        __builder.AddAttribute(10, "class", "nom-add-root-btn");
        __builder.AddAttribute(11, "title", "Додати кореневу папку");
        // The root-level add button passes null as the parent id. The per-folder add button passes
        // node.Id instead, so the parent can tell a top-level folder from a subfolder.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.OnAddCategory.InvokeAsync(null)));
        __builder.AddMarkupContent(13, "<i class=\"bi bi-plus-lg\"></i>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n\r\n        \r\n        ");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "nom-tree-scroll flex-grow-1 overflow-y-auto pe-1");
        __builder.OpenElement(17, "div");
        // SelectedFolderId is read into this local again before each use. Every row compares
        // against the current parameter value.
        int? selectedFolderId = this.SelectedFolderId;
        // The "all items" row is highlighted only when no folder is selected and the uncategorized
        // view is off. With SelectedFolderId null and IsUncategorizedSelected false the class
        // becomes "nom-tree-node active". Otherwise it becomes "nom-tree-node " with a trailing
        // space.
        __builder.AddAttribute(18, "class", "nom-tree-node " + (!selectedFolderId.HasValue && !this.IsUncategorizedSelected ? "active" : ""));
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(19, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.OnSelectAll.InvokeAsync()));
        __builder.AddMarkupContent(20, "<div class=\"d-flex align-items-center gap-2 overflow-hidden flex-grow-1\"><i class=\"bi bi-grid-fill nom-node-icon\" style=\"color: var(--primary-accent, var(--primary));\"></i>\r\n                    <span class=\"nom-node-title text-truncate\">Усі позиції</span></div>\r\n                ");
        __builder.OpenElement(21, "span");
        selectedFolderId = this.SelectedFolderId;
        __builder.AddAttribute(22, "class", "nom-count-badge " + (!selectedFolderId.HasValue && !this.IsUncategorizedSelected ? "active" : ""));
        // The total comes straight from the TotalCatalogItems parameter. It is not summed from the
        // tree's counts.
        __builder.AddContent(23, this.TotalCatalogItems);
        __builder.CloseElement();
        __builder.CloseElement();
        // The uncategorized row is left out whenever the count is zero or below, even if
        // IsUncategorizedSelected is true. In that case no row appears highlighted.
        if (this.UncategorizedCount > 0)
        {
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "nom-tree-node " + (this.IsUncategorizedSelected ? "active" : ""));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(26, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.OnSelectUncategorized.InvokeAsync()));
            __builder.AddMarkupContent(27, "<div class=\"d-flex align-items-center gap-2 overflow-hidden flex-grow-1\"><i class=\"bi bi-inbox nom-node-icon text-muted\"></i>\r\n                        <span class=\"nom-node-title text-truncate\">Без папки</span></div>\r\n                    ");
            __builder.OpenElement(28, "span");
            // This badge always uses the warning style and never switches to the active style,
            // unlike the other badges.
            __builder.AddAttribute(29, "class", "nom-count-badge warning");
            __builder.AddContent(30, this.UncategorizedCount);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(31, "<div class=\"my-1 border-bottom\" style=\"border-color: var(--card-border) !important; opacity: 0.6;\"></div>");
        // The empty-state message appears only when CategoryTree has no roots. Every root is added
        // to visibleTreeNodes whether or not it is expanded.
        if (!System.Linq.Enumerable.Any(this.visibleTreeNodes))
        {
            __builder.AddMarkupContent(32, "<div class=\"text-center py-4 text-secondary small\" style=\"font-size: 0.8rem; line-height: 1.4;\">\r\n                    Папок ще немає.<br>\r\n                    Натисніть <strong class=\"text-main\">«+»</strong> щоб створити.\r\n                </div>");
        }
        else
        {
            foreach (NomenclatureTreeSidebar.TreeItemModel item in this.visibleTreeNodes)
            {
                // Copying the node into a loop-local variable lets each row's click lambdas
                // capture their own node.
                var node = item.Node;
                selectedFolderId = this.SelectedFolderId;
                // The & operator binds tighter than &&, so this is (id match & HasValue) && not
                // uncategorized. The HasValue part matters because GetValueOrDefault turns null
                // into 0. With SelectedFolderId null and node.Id 0, the check gives (true &
                // false), which is false, so no folder lights up.
                bool isSelected = selectedFolderId.GetValueOrDefault() == node.Id & selectedFolderId.HasValue && !this.IsUncategorizedSelected;
                // Each depth level indents by 14px. A node at Level 2 gets "padding-left: 28px;".
                int indentPx = item.Level * 14;
                __builder.OpenElement(33, "div");
                // The padding sits on an outer wrapper rather than on the node itself. The hover
                // and active background and border therefore start at the indented position.
                __builder.AddAttribute(34, "style", "padding-left: " + indentPx + "px;");
                __builder.OpenElement(35, "div");
                __builder.AddAttribute(36, "class", "nom-tree-node " + (isSelected ? "active" : ""));
                // A click anywhere on the row selects the folder unless an inner element stops the
                // event. The toggle button and the action buttons do stop it.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(37, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.OnSelectFolder.InvokeAsync((node.Id))));
                __builder.OpenElement(38, "div");
                __builder.AddAttribute(39, "class", "d-flex align-items-center gap-1.5 overflow-hidden flex-grow-1");
                // The expand chevron is drawn only for nodes that have children. Leaf rows get a
                // fixed-width spacer instead.
                if (System.Linq.Enumerable.Any(node.Children))
                {
                    __builder.OpenElement(40, "button");
                    __builder.AddAttribute(41, "type", "button");
                    __builder.AddAttribute(42, "class", "nom-toggle-btn");
                    // Stopping propagation keeps a chevron click from also reaching the row's
                    // onclick. Without it, expanding a node would also select it.
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 43, "onclick", true);
                    // ToggleNodeExpand mutates the node object owned by the parent's CategoryTree.
                    // The expanded state therefore lives in the parent's data, not in this
                    // component.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(44, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Microsoft.AspNetCore.Components.Web.MouseEventArgs _) => this.ToggleNodeExpand(node)));
                    __builder.OpenElement(45, "i");
                    __builder.AddAttribute(46, "class", "bi " + (node.IsExpanded ? "bi-chevron-down" : "bi-chevron-right"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    __builder.AddMarkupContent(47, "<span style=\"width: 14px; display: inline-block;\"></span>");
                }
                __builder.OpenElement(48, "i");
                // The open-folder icon needs both IsExpanded and at least one child. An expanded
                // leaf still shows the closed icon.
                __builder.AddAttribute(49, "class", "bi " + (node.IsExpanded && System.Linq.Enumerable.Any(node.Children) ? "bi-folder2-open" : "bi-folder2") + " nom-folder-icon");
                __builder.CloseElement();
                __builder.AddMarkupContent(50, "\r\n                                ");
                __builder.OpenElement(51, "span");
                __builder.AddAttribute(52, "class", "nom-node-title text-truncate");
                // The full name goes in the title tooltip because text-truncate can cut long names
                // visually.
                __builder.AddAttribute(53, "title", node.Name);
                __builder.AddContent(54, node.Name);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(55, "\r\n\r\n                            ");
                __builder.OpenElement(56, "div");
                __builder.AddAttribute(57, "class", "d-flex align-items-center gap-1");
                __builder.OpenElement(58, "span");
                __builder.AddAttribute(59, "class", "nom-count-badge " + (isSelected ? "active" : ""));
                // TotalItemsCount is shown as the node provides it. This component does not
                // recompute it from children.
                __builder.AddContent(60, node.TotalItemsCount);
                __builder.CloseElement();
                __builder.AddMarkupContent(61, "\r\n\r\n                                ");
                __builder.OpenElement(62, "div");
                // The embedded CSS hides these buttons until the row is hovered. Stopping
                // propagation on the container keeps add and delete clicks from also selecting the
                // folder.
                __builder.AddAttribute(63, "class", "nom-node-actions");
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 64, "onclick", true);
                __builder.OpenElement(65, "button");
                __builder.AddAttribute(66, "type", "button");
                __builder.AddAttribute(67, "class", "nom-mini-btn");
                __builder.AddAttribute(68, "title", "Створити підпапку");
                // This add button passes the node's id as the parent for a new subfolder.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(69, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.OnAddCategory.InvokeAsync((node.Id))));
                __builder.AddMarkupContent(70, "<i class=\"bi bi-plus-lg\"></i>");
                __builder.CloseElement();
                __builder.AddMarkupContent(71, "\r\n                                    ");
                __builder.OpenElement(72, "button");
                __builder.AddAttribute(73, "type", "button");
                __builder.AddAttribute(74, "class", "nom-mini-btn delete");
                __builder.AddAttribute(75, "title", "Видалити папку");
                // The whole node object is handed to the parent. Any confirmation or actual
                // removal happens there, and this component does not remove the node itself.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(76, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this.OnDeleteCategory.InvokeAsync(node)));
                __builder.AddMarkupContent(77, "<i class=\"bi bi-trash\"></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(78, "\r\n\r\n        \r\n        ");
        __builder.OpenElement(79, "div");
        __builder.AddAttribute(80, "class", "pt-2 mt-auto border-top text-center");
        __builder.AddAttribute(81, "style", "border-color: var(--card-border) !important;");
        __builder.OpenElement(82, "div");
        __builder.AddAttribute(83, "class", "form-check form-switch d-inline-flex align-items-center gap-2 m-0");
        __builder.OpenElement(84, "input");
        __builder.AddAttribute(85, "class", "form-check-input");
        __builder.AddAttribute(86, "type", "checkbox");
        __builder.AddAttribute(87, "id", "recursiveCheck");
        // The switch reflects the IncludeSubfolders parameter only. This component keeps no copy
        // of its own, so a change lasts only if the parent passes the new value back.
        __builder.AddAttribute(88, "checked", this.IncludeSubfolders);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(89, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, delegate (Microsoft.AspNetCore.Components.ChangeEventArgs e)
        {
            // A null Value is read as false. Otherwise Value is cast to bool, which matches what
            // Blazor supplies for a checkbox change.
            return this.OnIncludeSubfoldersChanged.InvokeAsync((e.Value != null && (bool)e.Value));
        }));
        __builder.AddAttribute(90, "style", "cursor: pointer;");
        __builder.CloseElement();
        __builder.AddMarkupContent(91, "\r\n                ");
        __builder.AddMarkupContent(92, "<label class=\"form-check-label small nom-switch-label\" for=\"recursiveCheck\" style=\"cursor: pointer;\">\r\n                    Включати підпапки\r\n                </label>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(93, "\r\n\r\n");
        // The sidebar's styles are embedded with the markup. They fix the width at 270px, show
        // node actions only on hover, and colour the active node and badges through theme
        // variables.
        __builder.AddMarkupContent(94, "<style>\r\n    .nom-tree-sidebar {\r\n        width: 270px;\r\n        min-width: 270px;\r\n        max-width: 270px;\r\n        height: 100%;\r\n        display: flex;\r\n        flex-direction: column;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    .nom-tree-card {\r\n        background-color: var(--card-bg) !important;\r\n        border: 1px solid var(--card-border) !important;\r\n        border-radius: 12px;\r\n    }\r\n\r\n    .nom-sidebar-header-title {\r\n        font-size: 0.74rem;\r\n        font-weight: 700;\r\n        text-transform: uppercase;\r\n        letter-spacing: 0.5px;\r\n        color: var(--text-secondary);\r\n    }\r\n\r\n    .nom-add-root-btn {\r\n        width: 24px;\r\n        height: 24px;\r\n        border-radius: 6px;\r\n        background: var(--control-bg);\r\n        border: 1px solid var(--card-border);\r\n        color: var(--text-main);\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        font-size: 0.75rem;\r\n        cursor: pointer;\r\n        transition: all 0.15s ease;\r\n    }\r\n\r\n        .nom-add-root-btn:hover {\r\n            background: var(--primary);\r\n            border-color: var(--primary);\r\n            color: #ffffff;\r\n        }\r\n\r\n    /* === ВУЗЛИ ДЕРЕВА (АДАПТИВНО ПІД СВІТЛУ ТА ТЕМНУ ТЕМИ) === */\r\n    .nom-tree-node {\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: space-between;\r\n        padding: 7px 10px;\r\n        border-radius: 8px;\r\n        cursor: pointer;\r\n        user-select: none;\r\n        transition: background-color 0.12s ease, color 0.12s ease;\r\n        margin-bottom: 2px;\r\n        color: var(--text-main) !important;\r\n        border: 1px solid transparent;\r\n    }\r\n\r\n        .nom-tree-node:hover {\r\n            background-color: var(--table-hover);\r\n        }\r\n\r\n        .nom-tree-node.active {\r\n            background-color: var(--primary-subtle) !important;\r\n            border-color: var(--primary-accent, var(--primary)) !important;\r\n            color: var(--primary-accent, var(--primary)) !important;\r\n            font-weight: 600;\r\n        }\r\n\r\n    .nom-node-title {\r\n        font-size: 0.86rem;\r\n        line-height: 1.3;\r\n        font-weight: 500;\r\n        color: inherit;\r\n    }\r\n\r\n    .nom-node-icon {\r\n        font-size: 0.95rem;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    .nom-folder-icon {\r\n        font-size: 1rem;\r\n        color: var(--warning, #fbbc04) !important;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    /* === БЕЙДЖІ КІЛЬКОСТІ === */\r\n    .nom-count-badge {\r\n        font-family: monospace;\r\n        font-size: 0.72rem;\r\n        font-weight: 600;\r\n        padding: 2px 7px;\r\n        border-radius: 10px;\r\n        background-color: var(--control-bg);\r\n        color: var(--text-secondary);\r\n        border: 1px solid var(--card-border);\r\n        flex-shrink: 0;\r\n    }\r\n\r\n        .nom-count-badge.active {\r\n            background-color: var(--primary) !important;\r\n            color: #ffffff !important;\r\n            border-color: var(--primary) !important;\r\n        }\r\n\r\n        .nom-count-badge.warning {\r\n            background-color: var(--warning-subtle);\r\n            color: var(--warning, #fbbc04);\r\n            border-color: rgba(251, 188, 4, 0.3);\r\n        }\r\n\r\n    /* === ДІЇ ПРИ НАВЕДЕННІ === */\r\n    .nom-node-actions {\r\n        display: none;\r\n        gap: 3px;\r\n    }\r\n\r\n    .nom-tree-node:hover .nom-node-actions {\r\n        display: inline-flex;\r\n    }\r\n\r\n    .nom-mini-btn {\r\n        width: 22px;\r\n        height: 22px;\r\n        border-radius: 4px;\r\n        background: var(--control-bg);\r\n        border: 1px solid var(--card-border);\r\n        color: var(--text-secondary);\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        font-size: 0.7rem;\r\n        cursor: pointer;\r\n        transition: all 0.12s ease;\r\n    }\r\n\r\n        .nom-mini-btn:hover {\r\n            background: var(--primary);\r\n            border-color: var(--primary);\r\n            color: #ffffff;\r\n        }\r\n\r\n        .nom-mini-btn.delete:hover {\r\n            background: var(--danger);\r\n            border-color: var(--danger);\r\n            color: #ffffff;\r\n        }\r\n\r\n    .nom-toggle-btn {\r\n        background: transparent;\r\n        border: none;\r\n        color: var(--text-muted);\r\n        padding: 0 4px;\r\n        font-size: 0.76rem;\r\n        cursor: pointer;\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        transition: color 0.12s ease;\r\n    }\r\n\r\n        .nom-toggle-btn:hover {\r\n            color: var(--text-main);\r\n        }\r\n\r\n    .nom-switch-label {\r\n        font-size: 0.78rem;\r\n        font-weight: 500;\r\n        color: var(--text-secondary);\r\n    }\r\n</style>");
    }

    /// <summary>
    /// Defaults to an empty list so RebuildVisibleTree can iterate before the parent supplies a
    /// tree. Each element is a root of the folder hierarchy.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public System.Collections.Generic.List<ElbeDor.Services.CategoryTreeNodeDto> CategoryTree { get; set; } = new System.Collections.Generic.List<ElbeDor.Services.CategoryTreeNodeDto>();

    /// <summary>
    /// Null means no folder is selected. Together with IsUncategorizedSelected it decides which row
    /// is highlighted.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public int? SelectedFolderId { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public bool IsUncategorizedSelected { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public int TotalCatalogItems { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public int UncategorizedCount { get; set; }

    /// <summary>
    /// Defaults to true, so the switch starts on if the parent does not set it.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public bool IncludeSubfolders { get; set; } = true;

    /// <summary>
    /// Typed as nullable, but this component only invokes it with a node's Id.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<int?> OnSelectFolder { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback OnSelectUncategorized { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback OnSelectAll { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<bool> OnIncludeSubfoldersChanged { get; set; }

    /// <summary>
    /// Receives null from the header button and a folder id from a row's add button.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<int?> OnAddCategory { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<ElbeDor.Services.CategoryTreeNodeDto> OnDeleteCategory { get; set; }

    /// <summary>
    /// A flat, ordered list of the rows to draw. It is cleared and refilled on every rebuild, so it
    /// never carries entries from an older tree.
    /// </summary>
    private System.Collections.Generic.List<NomenclatureTreeSidebar.TreeItemModel> visibleTreeNodes = new System.Collections.Generic.List<NomenclatureTreeSidebar.TreeItemModel>();

    /// <summary>
    /// Runs each time the parent supplies parameters. The visible list is rebuilt from the current
    /// CategoryTree and its IsExpanded flags, so a tree replaced by the parent shows up at once.
    /// </summary>
    protected override void OnParametersSet()
    {
        this.RebuildVisibleTree();
    }

    /// <summary>
    /// Clearing first and then appending each root in order gives a pre-order listing: a parent
    /// always comes directly before its visible descendants.
    /// </summary>
    private void RebuildVisibleTree()
    {
        this.visibleTreeNodes.Clear();
        foreach (var rootNode in this.CategoryTree)
        {
            this.AppendNodes(rootNode, 0);
        }
    }

    /// <summary>
    /// Each node is added at the given depth, then its children are visited at depth + 1 only if it
    /// is expanded. Example: root A (expanded) has children B (collapsed, with child C) and D. The
    /// result is A at 0, B at 1 and D at 1; C is skipped because B is collapsed.
    /// </summary>
    private void AppendNodes(ElbeDor.Services.CategoryTreeNodeDto node, int level)
    {
        this.visibleTreeNodes.Add(new NomenclatureTreeSidebar.TreeItemModel { Node = node, Level = level });
        if (node.IsExpanded && System.Linq.Enumerable.Any(node.Children))
        {
            foreach (var child in node.Children)
            {
                this.AppendNodes(child, level + 1);
            }
        }
    }

    /// <summary>
    /// Flips the flag on the shared node and rebuilds the visible list. The event callback was
    /// created with this component as receiver, so Blazor re-renders it after the handler returns.
    /// </summary>
    private void ToggleNodeExpand(ElbeDor.Services.CategoryTreeNodeDto node)
    {
        node.IsExpanded = !node.IsExpanded;
        this.RebuildVisibleTree();
    }

    /// <summary>
    /// Pairs a tree node with its depth so the flat list can still be drawn with indentation.
    /// </summary>
    public class TreeItemModel
    {
        public ElbeDor.Services.CategoryTreeNodeDto Node { get; set; } = new ElbeDor.Services.CategoryTreeNodeDto();
        /// <summary>
        /// Zero for roots, and one more for each expanded ancestor level below them.
        /// </summary>
        public int Level { get; set; }
    }
}
