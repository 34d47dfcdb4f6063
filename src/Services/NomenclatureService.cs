/*
 * Manages a company's product and service catalogue: a category tree, the items in it, and
 * importing items from spreadsheet-like tables. Each public method opens its own short-lived
 * context from the injected factory, so no tracked entities or state carry over between calls.
 * Read paths build trees, flat lists and breadcrumbs in memory from one category query each.
 * Import is a three-step flow: AutoGuessNomenclatureProfile proposes a column mapping,
 * ParseNomenclatureMatrixAsync turns rows into preview items matched against the database, and
 * SaveImportedItemsAsync writes the selected previews.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using ElbeDor.Services.BankParsers;
using ElbeDor.Services.NomenclatureParsers;

namespace ElbeDor.Services;

public class NomenclatureService
{
    /// <summary>
    /// Factory rather than a single context, so concurrent calls each get an independent context
    /// that is disposed when the method returns.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public NomenclatureService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    // ==========================================================
    // ДЕРЕВО КАТЕГОРІЙ
    // ==========================================================
    public async Task<List<CategoryTreeNodeDto>> GetCategoryTreeAsync(int companyId)
    {
        // Categories are company-scoped, but item counts also include shared items whose CompanyId
        // is null.
        await using var db = await _dbFactory.CreateDbContextAsync();

        var categories = await db.NomenclatureCategories
            .AsNoTracking()
            .Where(c => c.CompanyId == companyId)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();

        // Only non-archived items that have a category are counted, keyed by CategoryId, so
        // BuildTreeNode can look up direct counts without further queries.
        var itemCounts = await db.Nomenclatures
            .AsNoTracking()
            .Where(n => (n.CompanyId == companyId || n.CompanyId == null) && !n.IsArchived && n.CategoryId != null)
            .GroupBy(n => n.CategoryId.Value)
            .Select(g => new { CategoryId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.CategoryId, x => x.Count);

        // Only categories with no parent start a branch; a category whose parent is not in this
        // company's list is not reached.
        var roots = categories.Where(c => c.ParentId == null).ToList();

        var tree = new List<CategoryTreeNodeDto>();
        foreach (var root in roots)
        {
            // Roots keep the SortOrder, then Name ordering of the query, and the recursion
            // preserves that order for children too.
            tree.Add(BuildTreeNode(root, categories, itemCounts, 0));
        }

        return tree;
    }

    private static CategoryTreeNodeDto BuildTreeNode(NomenclatureCategory current, List<NomenclatureCategory> allCategories, Dictionary<int, int> itemCounts, int level)
    {
        // A category with no items has no dictionary entry, so it falls back to 0.
        int directCount = itemCounts.TryGetValue(current.Id, out var count) ? count : 0;

        var node = new CategoryTreeNodeDto
        {
            Id = current.Id,
            Name = current.Name,
            ParentId = current.ParentId,
            DirectItemsCount = directCount,
            TotalItemsCount = directCount,
            Level = level,
            IsExpanded = true
        };

        // Children are found by scanning the whole list at every node, in the same order as the
        // query.
        foreach (var child in allCategories.Where(c => c.ParentId == current.Id).ToList())
        {
            var childNode = BuildTreeNode(child, allCategories, itemCounts, level + 1);
            node.Children.Add(childNode);
            // Totals roll up from the leaves. For example, a root with 2 direct items and one
            // child with 3 items ends with DirectItemsCount 2 and TotalItemsCount 5.
            node.TotalItemsCount += childNode.TotalItemsCount;
        }

        return node;
    }

    // Повертає (усього позицій, позицій без категорії)
    public async Task<(int, int)> GetCatalogCountersAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Only the CategoryId column is projected, and both counters are computed in memory from a
        // single query.
        var items = await db.Nomenclatures
            .AsNoTracking()
            .Where(n => (n.CompanyId == companyId || n.CompanyId == null) && !n.IsArchived)
            .Select(n => new { n.CategoryId })
            .ToListAsync();

        int total = items.Count;
        int uncategorized = items.Count(i => i.CategoryId == null);
        return (total, uncategorized);
    }

    public async Task<List<BreadcrumbDto>> GetBreadcrumbsAsync(int companyId, int? currentFolderId)
    {
        // The root entry is always first and has a null Id, so the trail is never empty, even when
        // no folder is selected.
        var breadcrumbs = new List<BreadcrumbDto>
        {
            new BreadcrumbDto { Id = null, Name = "Корінь каталогу" }
        };

        // A null, zero or negative folder id means the catalogue root, and the database is not
        // queried.
        if (!currentFolderId.HasValue || currentFolderId.Value <= 0)
            return breadcrumbs;

        await using var db = await _dbFactory.CreateDbContextAsync();

        var categories = await db.NomenclatureCategories
            .Where(c => c.CompanyId == companyId)
            .AsNoTracking()
            .ToListAsync();

        var path = new List<BreadcrumbDto>();
        int? checkId = currentFolderId;
        // Walks up the ParentId chain from the current folder. Inserting at index 0 turns the walk
        // into root-first order: folder 7 under 3 under a root yields Root, 3, 7.
        while (checkId.HasValue)
        {
            var category = categories.FirstOrDefault(c => c.Id == checkId.Value);
            // The walk stops at an id that is not among this company's categories, leaving a
            // partial trail instead of failing.
            if (category == null) break;

            path.Insert(0, new BreadcrumbDto { Id = category.Id, Name = category.Name });
            checkId = category.ParentId;
        }

        breadcrumbs.AddRange(path);
        return breadcrumbs;
    }

    public async Task<List<CategoryFlatItem>> GetFlatCategoriesAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var all = await db.NomenclatureCategories
            .Where(c => c.CompanyId == companyId)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();

        var result = new List<CategoryFlatItem>();
        // Starting from parentId null with an empty path makes top-level categories use their bare
        // name as FullPath.
        BuildCategoryFlatTree(all, null, 0, "", result);
        return result;
    }

    /// <summary>
    /// Depth-first, pre-order flattening: each category is emitted right before its descendants, so
    /// an indented list reads like the tree.
    /// </summary>
    private static void BuildCategoryFlatTree(List<NomenclatureCategory> all, int? parentId, int level, string parentPath, List<CategoryFlatItem> result)
    {
        foreach (var category in all.Where(c => c.ParentId == parentId).ToList())
        {
            // Builds the path by joining ancestor names with " / ", for example "Tools / Hand
            // tools".
            string fullPath = string.IsNullOrEmpty(parentPath) ? category.Name : parentPath + " / " + category.Name;

            result.Add(new CategoryFlatItem
            {
                Id = category.Id,
                Name = category.Name,
                FullPath = fullPath,
                Level = level,
                ParentId = category.ParentId
            });

            // Recursing with the freshly built path and level + 1 makes each descendant carry its
            // full ancestry.
            BuildCategoryFlatTree(all, category.Id, level + 1, fullPath, result);
        }
    }

    public async Task SaveCategoryAsync(NomenclatureCategory category)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Id 0 marks a new entity, which is added as given. An existing one only has its name,
        // parent and sort order copied.
        if (category.Id == 0)
        {
            db.NomenclatureCategories.Add(category);
        }
        else
        {
            var existing = await db.NomenclatureCategories.FirstOrDefaultAsync(c => c.Id == category.Id);
            // If the id no longer exists, nothing is changed, and SaveChangesAsync saves nothing.
            if (existing != null)
            {
                existing.Name = category.Name.Trim();
                existing.ParentId = category.ParentId;
                existing.SortOrder = category.SortOrder;
            }
        }

        await db.SaveChangesAsync();
    }

    // Позиції та дочірні папки переносяться до батьківської папки видаленої категорії
    public async Task DeleteCategoryAsync(int categoryId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Items and Children are loaded so they can be re-parented in the same save before the
        // category row is removed.
        var category = await db.NomenclatureCategories
            .Include(c => c.Items)
            .Include(c => c.Children)
            .FirstOrDefaultAsync(c => c.Id == categoryId);

        if (category == null) return;

        // Every item in the category, archived or not, moves to the parent folder. If the category
        // was a root, its items become uncategorised.
        foreach (var item in category.Items)
        {
            item.CategoryId = category.ParentId;
        }

        foreach (var child in category.Children)
        {
            // Child folders are lifted one level, becoming roots when the deleted category had no
            // parent.
            child.ParentId = category.ParentId;
        }

        db.NomenclatureCategories.Remove(category);
        await db.SaveChangesAsync();
    }

    // ==========================================================
    // НОМЕНКЛАТУРА
    // ==========================================================
    public async Task<List<Nomenclature>> GetNomenclatureAsync(int? companyId = null, string searchQuery = null, NomenclatureType? typeFilter = null, int? currentFolderId = null, bool isUncategorizedOnly = false, bool recursive = false, bool isArchived = false)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // The archive flag is matched exactly, so the normal view and the archive view never show
        // the same item.
        IQueryable<Nomenclature> q = db.Nomenclatures
            .Include(n => n.Category)
            .Include(n => n.Company)
            .Where(n => n.IsArchived == isArchived);

        // With a company, that company's items plus shared items (null CompanyId) are returned. A
        // null or non-positive companyId applies no company filter.
        if (companyId.HasValue && companyId.Value > 0)
        {
            q = q.Where(n => n.CompanyId == companyId.Value || n.CompanyId == null);
        }

        // Search, the uncategorised-only filter and the folder filter are exclusive and checked in
        // that order, so a search ignores the current folder.
        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            string query = searchQuery.ToLower().Trim();
            // Name and article are compared case-insensitively by lowering both sides. The
            // classifier code is tested against the lowered query as it is stored.
            q = q.Where(n => n.Name.ToLower().Contains(query)
                             || (n.Article != null && n.Article.ToLower().Contains(query))
                             || (n.ClassifierCode != null && n.ClassifierCode.Contains(query)));
        }
        else if (isUncategorizedOnly)
        {
            q = q.Where(n => n.CategoryId == null);
        }
        else if (currentFolderId.HasValue && currentFolderId.Value > 0)
        {
            // Recursive mode loads the category list and expands the folder into itself plus all
            // of its descendants. The resulting id set is then applied as a Contains filter in the
            // query.
            if (recursive)
            {
                var allCategories = await db.NomenclatureCategories
                    .AsNoTracking()
                    .Where(c => c.CompanyId == companyId)
                    .ToListAsync();

                var targetIds = new HashSet<int> { currentFolderId.Value };
                CollectChildCategoryIds(currentFolderId.Value, allCategories, targetIds);

                q = q.Where(n => n.CategoryId != null && targetIds.Contains(n.CategoryId.Value));
            }
            else
            {
                q = q.Where(n => n.CategoryId == currentFolderId.Value);
            }
        }

        // The type filter applies on top of whichever branch above was taken.
        if (typeFilter.HasValue)
        {
            q = q.Where(n => n.Type == typeFilter.Value);
        }

        return await q.OrderBy(n => n.Name).ToListAsync();
    }

    /// <summary>
    /// Adds all descendant ids of parentId to the accumulator. Add returns false for an id already
    /// present, which stops descent into a branch seen before.
    /// </summary>
    private static void CollectChildCategoryIds(int parentId, List<NomenclatureCategory> allCategories, HashSet<int> accumulator)
    {
        foreach (var childId in allCategories.Where(c => c.ParentId == parentId).Select(c => c.Id).ToList())
        {
            if (accumulator.Add(childId))
            {
                CollectChildCategoryIds(childId, allCategories, accumulator);
            }
        }
    }

    public async Task SaveAsync(Nomenclature item)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // For a new item the Category and Company navigations are cleared, so Add inserts only
        // this item rather than also trying to insert those related objects.
        if (item.Id == 0)
        {
            item.Category = null;
            item.Company = null;
            item.CreatedAt = DateTime.UtcNow;
            db.Nomenclatures.Add(item);
        }
        else
        {
            var existing = await db.Nomenclatures.FirstOrDefaultAsync(n => n.Id == item.Id);
            // Updates copy the editable fields with trimming. A missing id is silently ignored.
            if (existing != null)
            {
                existing.Name = item.Name?.Trim() ?? string.Empty;
                existing.Type = item.Type;
                existing.Unit = item.Unit;
                existing.BasePrice = item.BasePrice;
                existing.HasVat = item.HasVat;
                existing.ClassifierCode = item.ClassifierCode?.Trim();
                existing.Article = item.Article?.Trim();
                // A zero or negative category id is stored as null, meaning uncategorised.
                existing.CategoryId = item.CategoryId.HasValue && item.CategoryId.Value > 0 ? item.CategoryId : null;
                existing.CompanyId = item.CompanyId;
            }
        }

        await db.SaveChangesAsync();
    }

    // Видалення = переміщення в архів
    public async Task DeleteAsync(Nomenclature item)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Items are never deleted, only flagged as archived. RestoreAsync reverses this, and both
        // do nothing for an unknown id.
        var existing = await db.Nomenclatures.FindAsync(item.Id);
        if (existing == null) return;

        existing.IsArchived = true;
        await db.SaveChangesAsync();
    }

    public async Task RestoreAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var existing = await db.Nomenclatures.FindAsync(id);
        if (existing == null) return;

        existing.IsArchived = false;
        await db.SaveChangesAsync();
    }

    // ==========================================================
    // ІМПОРТ З ТАБЛИЦЬ
    // ==========================================================
    public NomenclatureMappingProfile AutoGuessNomenclatureProfile(RawTableMatrix matrix)
    {
        // Defaults assume the header is row 0 with data from row 1. An empty matrix returns these
        // defaults with no columns mapped.
        var profile = new NomenclatureMappingProfile { HeaderRowIndex = 0, DataStartRowIndex = 1 };
        if (matrix.Rows.Count == 0) return profile;

        // Only the first ten rows are scanned. The first row with any cell containing a name,
        // price, article or code keyword becomes the header, and data starts on the next row.
        int scanLimit = Math.Min(10, matrix.Rows.Count);
        for (int rowIndex = 0; rowIndex < scanLimit; rowIndex++)
        {
            bool isHeader = matrix.Rows[rowIndex].Any(cell =>
            {
                string text = cell.ToLower().Trim();
                return text.Contains("назв") || text.Contains("найменуван") || text.Contains("товар") || text.Contains("послуг")
                       || text.Contains("ціна") || text.Contains("вартіст") || text.Contains("артикул") || text.Contains("код");
            });

            if (isHeader)
            {
                profile.HeaderRowIndex = rowIndex;
                profile.DataStartRowIndex = rowIndex + 1;
                break;
            }
        }

        // Columns are matched in a fixed priority order, and each continue gives a column at most
        // one role. The first matching column wins each role, because a role is only filled while
        // still -1.
        var headers = matrix.Rows[profile.HeaderRowIndex];
        for (int col = 0; col < headers.Count; col++)
        {
            string h = headers[col].ToLower().Trim();

            if (profile.ColName == -1 && (h.Contains("назв") || h.Contains("найменуван") || h.Contains("товар") || h.Contains("послуг") || h.Contains("номенклатур") || h == "name"))
            {
                profile.ColName = col;
                continue;
            }

            if (profile.ColPrice == -1 && (h.Contains("цін") || h.Contains("вартіст") || h.Contains("price") || h.Contains("сума") || h.Contains("грн") || h.Contains("тариф")))
            {
                profile.ColPrice = col;
                continue;
            }

            // "од" detects unit headers such as "Одиниця", while the "код" exclusion keeps code
            // columns such as "Код УКТ ЗЕД" from being taken as the unit.
            if (profile.ColUnit == -1 && ((h.Contains("од") && !h.Contains("код")) || h.Contains("unit") || h.Contains("вимір")))
            {
                profile.ColUnit = col;
                continue;
            }

            if (profile.ColCategory == -1 && (h.Contains("категор") || h.Contains("груп") || h.Contains("розділ") || h.Contains("папк") || h.Contains("category")))
            {
                profile.ColCategory = col;
                continue;
            }

            // Article is checked before classifier code, so a header containing "артикул" lands
            // here even if it also mentions a code.
            if (profile.ColArticle == -1 && (h.Contains("артикул") || h.Contains("арт") || h.Contains("sku") || h.Contains("article")))
            {
                profile.ColArticle = col;
                continue;
            }

            if (profile.ColClassifierCode == -1 && (h.Contains("укт") || h.Contains("дкпп") || h.Contains("код") || h.Contains("code")))
            {
                profile.ColClassifierCode = col;
                continue;
            }

            if (profile.ColType == -1 && (h.Contains("тип") || h.Contains("вид") || h.Contains("type")))
            {
                profile.ColType = col;
            }
        }

        return profile;
    }

    public async Task<List<NomenclaturePreviewItemDto>> ParseNomenclatureMatrixAsync(RawTableMatrix matrix, NomenclatureMappingProfile profile, int companyId)
    {
        var result = new List<NomenclaturePreviewItemDto>();
        // Without a name column, or with no rows after the data start, nothing can be parsed and
        // an empty list is returned.
        if (profile.ColName == -1 || matrix.Rows.Count <= profile.DataStartRowIndex)
            return result;

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Existing items are loaded once and searched in memory for every row to mark duplicates.
        var existingItems = await db.Nomenclatures
            .Where(n => (n.CompanyId == companyId || n.CompanyId == null) && !n.IsArchived)
            .ToListAsync();

        for (int i = profile.DataStartRowIndex; i < matrix.Rows.Count; i++)
        {
            var row = matrix.Rows[i];
            // Short rows that lack the name cell, and rows with a blank name, are skipped.
            if (profile.ColName >= row.Count) continue;

            string name = row[profile.ColName].Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;

            decimal price = 0m;
            if (profile.ColPrice >= 0 && profile.ColPrice < row.Count)
            {
                // Spaces, currency marks and comma decimals are normalised, so "1 234,50 грн"
                // becomes "1234.50". If parsing still fails, TryParse leaves price at 0.
                string rawPrice = row[profile.ColPrice]
                    .Replace(" ", "")
                    .Replace("грн", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("₴", "")
                    .Replace(",", ".")
                    .Trim();
                decimal.TryParse(rawPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out price);
            }

            // Every optional column falls back when it is unmapped, out of range or blank: unit
            // becomes "шт", type becomes Product, and the rest become null.
            string unit = "шт";
            if (profile.ColUnit >= 0 && profile.ColUnit < row.Count)
            {
                string rawUnit = row[profile.ColUnit].Trim();
                if (!string.IsNullOrWhiteSpace(rawUnit)) unit = rawUnit;
            }

            string category = null;
            if (profile.ColCategory >= 0 && profile.ColCategory < row.Count)
            {
                string rawCategory = row[profile.ColCategory].Trim();
                if (!string.IsNullOrWhiteSpace(rawCategory)) category = rawCategory;
            }

            string article = null;
            if (profile.ColArticle >= 0 && profile.ColArticle < row.Count)
            {
                string rawArticle = row[profile.ColArticle].Trim();
                if (!string.IsNullOrWhiteSpace(rawArticle)) article = rawArticle;
            }

            string classifierCode = null;
            if (profile.ColClassifierCode >= 0 && profile.ColClassifierCode < row.Count)
            {
                string rawCode = row[profile.ColClassifierCode].Trim();
                if (!string.IsNullOrWhiteSpace(rawCode)) classifierCode = rawCode;
            }

            var type = NomenclatureType.Product;
            if (profile.ColType >= 0 && profile.ColType < row.Count)
            {
                type = EnumDisplayExtensions.ParseNomenclatureType(row[profile.ColType]);
            }

            // A row matches an existing item by case-insensitive article when it has one, or by
            // name. The first item in load order satisfying either condition is used.
            var existing = existingItems.FirstOrDefault(e =>
                (!string.IsNullOrWhiteSpace(article) && string.Equals(e.Article, article, StringComparison.OrdinalIgnoreCase))
                || string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

            result.Add(new NomenclaturePreviewItemDto
            {
                IsSelected = true,
                Name = name,
                Price = price,
                Unit = unit,
                Category = category,
                Article = article,
                ClassifierCode = classifierCode,
                Type = type,
                ExistsInDb = existing != null,
                ExistingId = existing?.Id,
                OldPrice = existing?.BasePrice
            });
        }

        return result;
    }

    // Повертає (додано, оновлено)
    public async Task<(int, int)> SaveImportedItemsAsync(List<NomenclaturePreviewItemDto> items, int companyId, bool updateExisting)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        int added = 0;
        int updated = 0;

        // Only previews the user left selected are written. With none selected, the database is
        // not touched.
        var selected = items.Where(i => i.IsSelected).ToList();
        if (!selected.Any()) return (0, 0);

        var categoryNames = selected
            .Where(i => !string.IsNullOrWhiteSpace(i.Category))
            .Select(i => i.Category.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var existingCategories = await db.NomenclatureCategories
            .Where(c => c.CompanyId == companyId)
            .ToListAsync();

        // Category names map to ids case-insensitively across the whole company, regardless of
        // nesting. If two categories share a name, the later one in the list wins.
        var categoryMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var existingCategory in existingCategories)
        {
            categoryMap[existingCategory.Name] = existingCategory.Id;
        }

        // Створюємо відсутні категорії, щоб отримати їхні Id
        foreach (var categoryName in categoryNames)
        {
            if (categoryMap.ContainsKey(categoryName)) continue;

            // Missing categories are created without setting a parent, one save each, so the
            // generated Id can go into the map before items reference it.
            var newCategory = new NomenclatureCategory { CompanyId = companyId, Name = categoryName };
            db.NomenclatureCategories.Add(newCategory);
            await db.SaveChangesAsync();
            categoryMap[categoryName] = newCategory.Id;
        }

        var existingItems = await db.Nomenclatures
            .Where(n => (n.CompanyId == companyId || n.CompanyId == null) && !n.IsArchived)
            .ToListAsync();

        foreach (var item in selected)
        {
            int? categoryId = !string.IsNullOrWhiteSpace(item.Category) && categoryMap.TryGetValue(item.Category, out var foundId)
                ? foundId
                : null;

            // An existing match is updated only when updateExisting is set. Price and unit are
            // always overwritten, while article, code and category change only when the import
            // supplies them.
            if (item.ExistsInDb && updateExisting && item.ExistingId.HasValue)
            {
                var existing = existingItems.FirstOrDefault(e => e.Id == item.ExistingId.Value);
                if (existing == null) continue;

                existing.BasePrice = item.Price;
                existing.Unit = item.Unit;
                if (!string.IsNullOrWhiteSpace(item.Article)) existing.Article = item.Article;
                if (!string.IsNullOrWhiteSpace(item.ClassifierCode)) existing.ClassifierCode = item.ClassifierCode;
                if (categoryId.HasValue) existing.CategoryId = categoryId;

                updated++;
                continue;
            }

            // Previews that match an existing item but are not updated fall through here and are
            // skipped, counted neither as added nor updated.
            if (!item.ExistsInDb)
            {
                db.Nomenclatures.Add(new Nomenclature
                {
                    CompanyId = companyId,
                    Name = item.Name,
                    Type = item.Type,
                    Unit = item.Unit,
                    BasePrice = item.Price,
                    Article = item.Article,
                    ClassifierCode = item.ClassifierCode,
                    CategoryId = categoryId,
                    HasVat = false,
                    CreatedAt = DateTime.UtcNow
                });
                added++;
            }
        }

        // One final save writes all item inserts and updates together. The returned pair is
        // (added, updated).
        await db.SaveChangesAsync();
        return (added, updated);
    }
}
