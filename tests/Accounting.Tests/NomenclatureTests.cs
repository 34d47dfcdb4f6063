/*
 * Tests the nomenclature catalogue and the units of measure, using the program's services and a
 * new tenant for each test. Folders and items are saved, read back as a tree and as flat paths,
 * filtered, renamed and deleted. A sample price-list workbook is imported once through
 * NomenclatureImportModal and once directly through NomenclatureService, including a second import
 * over items that already exist. The units settings tab is driven in bunit through adding,
 * editing, switching off and on, and deleting.
 */
using ElbeDor.Components.Features.Nomenclature;
using ElbeDor.Components.Features.Settings;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components.Forms;

namespace ElbeDor.Tests;

/// <summary>
/// Shares the single AppFixture with the other App tests and runs one after another with them.
/// </summary>
[Collection("App")]
public class NomenclatureTests(AppFixture app)
{
    [Fact]
    public async Task Folders_and_items_are_kept_and_filtered_by_folder_type_and_search()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        var catalog = app.Get<NomenclatureService>();
        var drinks = new NomenclatureCategory { CompanyId = company.Id, Name = "Напої" };
        // The parent folder is saved first so that its Id exists before the sub-folder refers to
        // it.
        await catalog.SaveCategoryAsync(drinks);
        var coffee = new NomenclatureCategory { CompanyId = company.Id, Name = "Кава", ParentId = drinks.Id };
        await catalog.SaveCategoryAsync(coffee);
        var beans = new Nomenclature { CompanyId = company.Id, Name = "Кава в зернах 1 кг", ClassifierCode = "0901210000", Unit = "кг", BasePrice = 450.5m, CategoryId = coffee.Id };
        await catalog.SaveAsync(beans);
        await catalog.SaveAsync(new Nomenclature { CompanyId = company.Id, Name = "Доставка", Type = NomenclatureType.Service, Unit = "послуга", BasePrice = 150 });

        // Only the parent is a root. Its item sits in the sub-folder, so its direct count is 0 and
        // its total is 1.
        var root = Assert.Single(await catalog.GetCategoryTreeAsync(company.Id));
        Assert.Equal(("Напої", 0, 1, "Кава"), (root.Name, root.DirectItemsCount, root.TotalItemsCount, Assert.Single(root.Children).Name));
        // Flat paths join folder names with " / "; the sub-folder comes last in the list.
        Assert.Equal("Напої / Кава", (await catalog.GetFlatCategoriesAsync(company.Id)).Last().FullPath);
        // Renaming "Напої" offers neither the folder itself nor its sub-folder as the new parent.
        await using (var ctx = app.Render())
        {
            var flat = await catalog.GetFlatCategoriesAsync(company.Id);
            var modal = ctx.Render<NomenclatureCategoryModal>(p => p.Add(m => m.IsOpen, true).Add(m => m.EditingCategoryId, drinks.Id).Add(m => m.FlatCategories, flat));
            // Only the top level, option value 0, is left to choose.
            Assert.Equal(new[] { "0" }, modal.FindAll("option").Select(o => o.GetAttribute("value")));
        }
        // Local helper that returns item names for a filter. The null search is passed with the
        // null-forgiving operator.
        async Task<string[]> Names(string? search = null, NomenclatureType? type = null, int? folder = null, bool uncategorized = false, bool recursive = false) =>
            (await catalog.GetNomenclatureAsync(company.Id, search!, type, folder, uncategorized, recursive)).Select(n => n.Name).ToArray();
        // A recursive search of the parent folder reaches the item in its sub-folder.
        Assert.Equal(new[] { "Кава в зернах 1 кг" }, await Names(folder: drinks.Id, recursive: true));
        // Without recursion only the folder's own items are listed, and it has none.
        Assert.Empty(await Names(folder: drinks.Id));
        // The service item has no folder, so it is the only uncategorised item.
        Assert.Equal(new[] { "Доставка" }, await Names(uncategorized: true));
        Assert.Equal(new[] { "Доставка" }, await Names(type: NomenclatureType.Service));
        // The search also matches the classifier code, here by its first digits.
        Assert.Equal(new[] { "Кава в зернах 1 кг" }, await Names(search: "0901"));

        // The padding spaces are trimmed on save, as the read-back of the name below shows.
        beans.Name = " Кава в зернах 500 г ";
        beans.BasePrice = 240;
        await catalog.SaveAsync(beans);
        coffee.Name = " Кава зернова ";
        await catalog.SaveCategoryAsync(coffee);
        // The folder's new name, trimmed, appears in the full path.
        Assert.Equal("Напої / Кава зернова", (await catalog.GetFlatCategoriesAsync(company.Id)).Last().FullPath);

        // Deleting a folder moves its items one level up; deleting an item archives it.
        await catalog.DeleteCategoryAsync(coffee.Id);
        // The item from the deleted folder now sits directly in the parent folder.
        var moved = Assert.Single(await catalog.GetNomenclatureAsync(company.Id, null!, null, drinks.Id));
        Assert.Equal(("Кава в зернах 500 г", 240m), (moved.Name, moved.BasePrice));
        // The archived item no longer appears in the default list.
        await catalog.DeleteAsync(moved);
        Assert.Equal(new[] { "Доставка" }, await Names());
    }

    [Fact]
    public async Task Import_maps_the_columns_and_saves_the_price_list()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        var catalog = app.Get<NomenclatureService>();
        await using var ctx = app.Render();
        var imported = new TaskCompletionSource();
        // OnImported completes the TaskCompletionSource, which the test awaits once the import is
        // done.
        var cut = ctx.Render<NomenclatureImportModal>(p => p.Add(m => m.IsOpen, true).Add(m => m.SelectedCompanyId, company.Id)
            .Add(m => m.OnImported, () => imported.TrySetResult()));

        // The workbook is read from the Data folder next to the test binaries.
        var file = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Data", "price-list.xlsx"));
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(file, "price-list.xlsx"));
        // Clicking inside the wait retries until the column-mapping button appears after the file
        // is parsed, for up to ten seconds.
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains("Змінити колонки")).Click(), TimeSpan.FromSeconds(10));
        // The guess takes "Код УКТЗЕД" for the classifier code and "Од. виміру" for the unit; the user sets them again.
        var roles = cut.FindAll("table select");
        // The second and third column selects hold the guessed roles.
        Assert.Equal(("ClassifierCode", "Unit"), (roles[1].GetAttribute("value"), roles[2].GetAttribute("value")));
        await cut.InvokeAsync(() => cut.FindAll("table select")[1].ChangeAsync("ClassifierCode"));
        await cut.InvokeAsync(() => cut.FindAll("table select")[2].ChangeAsync("Unit"));
        // Applying the mapping re-reads the rows before the selected ones can be imported.
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Застосувати мапінг")).ClickAsync(new()));
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains("Імпортувати обрані")).Click());
        // The callback firing means the modal has finished saving.
        await imported.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var items = await catalog.GetNomenclatureAsync(company.Id);
        // The items are compared in the order the service returns them. The service line has no
        // code or folder; the products get folders the import created from the file.
        Assert.Equal(new[]
        {
            ("Доставка по місту", NomenclatureType.Service, "послуга", 150m, (string?)null, (string?)null),
            ("Кава мелена 250 г", NomenclatureType.Product, "уп", 189.90m, "0901220000", "Кава"),
            ("Чай зелений 100 г", NomenclatureType.Product, "уп", 95m, "0902100000", "Чай"),
        }, items.Select(n => (n.Name, n.Type, n.Unit, n.BasePrice, n.ClassifierCode, n.Category?.Name)));
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 3)]
    public async Task Importing_known_items_again_updates_them_only_when_asked(bool updateExisting, int updated)
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        var catalog = app.Get<NomenclatureService>();
        // Reads the same workbook without the modal, as a matrix of cells.
        var matrix = ElbeDor.Services.BankParsers.TabularFileReader.Read(
            await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Data", "price-list.xlsx")), ".xlsx");
        var profile = catalog.AutoGuessNomenclatureProfile(matrix);
        // Both indexes are zero-based: the headers are in row 1 and the data starts at row 2.
        Assert.Equal((1, 2), (profile.HeaderRowIndex, profile.DataStartRowIndex));
        // The first save adds all three items and updates none.
        Assert.Equal((3, 0), await catalog.SaveImportedItemsAsync(await catalog.ParseNomenclatureMatrixAsync(matrix, profile, company.Id), company.Id, false));

        // Setting the column to -1 unmaps the price, so re-parsed items carry no price.
        profile.ColPrice = -1;
        var again = await catalog.ParseNomenclatureMatrixAsync(matrix, profile, company.Id);
        // Every re-parsed item is recognised as already saved.
        Assert.All(again, i => Assert.True(i.ExistsInDb));
        // No new items are added. The updated count is 0 or 3 depending on updateExisting.
        Assert.Equal((0, updated), await catalog.SaveImportedItemsAsync(again, company.Id, updateExisting));
        // The price of 95 stays when items are not updated, and becomes 0 when they are updated
        // with no price column.
        Assert.Equal(updateExisting ? 0m : 95m, (await catalog.GetNomenclatureAsync(company.Id, "Чай")).Single().BasePrice);
        // The second import creates no new folders; there are still two.
        Assert.Equal(2, (await catalog.GetFlatCategoriesAsync(company.Id)).Count);
    }

    [Fact]
    public async Task Units_are_added_edited_switched_off_and_on_and_deleted()
    {
        await app.SignUpAsync();
        var units = app.Get<UnitOfMeasureService>();
        await using var ctx = app.Render();
        var cut = ctx.Render<UnitsSettingsTab>();
        // Finds the unit's row by its name. Single throws if there is no such row or more than
        // one.
        AngleSharp.Dom.IElement Row() => cut.FindAll("tbody tr").Single(r => r.TextContent.Contains("Пара"));
        // Clicks the last button with that exact text, the one that saves the form.
        Task Save() => cut.InvokeAsync(() => cut.FindAll("button").Last(b => b.TextContent.Trim() == "Зберегти").ClickAsync(new()));

        // The tab shows its existing units once it has loaded.
        cut.WaitForAssertion(() => Assert.Contains("Штука", cut.Markup));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Додати одиницю")).ClickAsync(new()));
        await cut.InvokeAsync(() => cut.Find("input[placeholder='напр. шт, послуга, кг']").ChangeAsync("пар"));
        await cut.InvokeAsync(() => cut.Find("input[placeholder='напр. 2009, 2454']").ChangeAsync("2030"));
        await cut.InvokeAsync(() => cut.Find("input[placeholder='напр. Штука, Послуга, Кілограм']").ChangeAsync("Пара"));
        await Save();
        // The code typed in the form appears in the new unit's row.
        cut.WaitForAssertion(() => Assert.Contains("2030", Row().TextContent));

        await cut.InvokeAsync(() => Row().QuerySelector("[title='Редагувати']")!.ClickAsync(new()));
        await cut.InvokeAsync(() => cut.Find("input[placeholder='напр. Штука, Послуга, Кілограм']").ChangeAsync("Пара взуття"));
        await Save();
        cut.WaitForAssertion(() => Assert.Contains("Пара взуття", Row().TextContent));

        // A unit switched off stays in the list, faded, and can be switched on again.
        await cut.InvokeAsync(() => Row().QuerySelector("input[type=checkbox]")!.ChangeAsync(false));
        // A switched-off row's class is exactly opacity-50.
        cut.WaitForAssertion(() => Assert.Equal("opacity-50", Row().GetAttribute("class")));
        // A switched-off unit is left out of the active-only list.
        Assert.DoesNotContain(await units.GetAllAsync(activeOnly: true), u => u.Symbol == "пар");
        await cut.InvokeAsync(() => Row().QuerySelector("input[type=checkbox]")!.ChangeAsync(true));
        // Switching the unit back on removes the faded class.
        cut.WaitForAssertion(() => Assert.DoesNotContain("opacity-50", Row().GetAttribute("class") ?? ""));

        await cut.InvokeAsync(() => Row().QuerySelector("[title='Видалити']")!.ClickAsync(new()));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Так, видалити")).ClickAsync(new()));
        cut.WaitForAssertion(() => Assert.DoesNotContain(cut.FindAll("tbody tr"), r => r.TextContent.Contains("Пара")));
        // After deletion the unit is gone from the full list as well, not just the active one.
        Assert.DoesNotContain(await units.GetAllAsync(), u => u.Symbol == "пар");
    }
}
