/*
 * Provides a date field that accepts typed text in several layouts and also opens a native
 * calendar, and it reports the chosen date to the parent through ValueChanged. The typed text is
 * kept in displayString, apart from Value, so unfinished input survives re-renders;
 * OnParametersSet rewrites it only when it no longer parses to the incoming Value. Typing reports
 * each complete date, or an empty field, straight away, while blur normalizes the text or flags it
 * as invalid. The calendar is a hidden date input opened through a JavaScript module that is
 * imported on first render and released in DisposeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text.RegularExpressions;

namespace ElbeDor.Components.Common;

public class AppDateInput : ComponentBase, IAsyncDisposable
{
    private ElementReference textInputRef;
    private ElementReference calendarPickerRef;
    private IJSObjectReference? jsModule;

    // Строка для відображення та введення користувачем
    private string displayString = "";
    /// <summary>
    /// Drives the is-invalid class. Only blur sets it to false; every other path resets it to true.
    /// </summary>
    private bool isValid = true;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public DateTime? Value { get; set; }
    [Parameter] public EventCallback<DateTime?> ValueChanged { get; set; }
    [Parameter] public string Placeholder { get; set; } = "ДД.ММ.РРРР";
    [Parameter] public string Class { get; set; } = "";
    [Parameter] public bool Disabled { get; set; } = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "input-group " + Class);

        // Текстове поле для ручного введення дати
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "text");
        builder.AddAttribute(4, "inputmode", "numeric");
        builder.AddAttribute(5, "class", "form-control font-monospace " + (isValid ? "" : "is-invalid"));
        builder.AddAttribute(6, "style", "height: 38px;");
        builder.AddAttribute(7, "maxlength", "10");
        builder.AddAttribute(8, "placeholder", Placeholder);
        builder.AddAttribute(9, "value", displayString);
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputChanged));
        builder.AddAttribute(11, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnInputBlur));
        builder.AddAttribute(12, "disabled", Disabled);
        builder.AddElementReferenceCapture(13, reference => textInputRef = reference);
        builder.CloseElement();

        // Прихований нативний календар
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "type", "date");
        builder.AddAttribute(16, "style", "position: absolute; opacity: 0; width: 0; height: 0; pointer-events: none;");
        // Keeps the hidden picker in step with Value, using the yyyy-MM-dd form that date inputs
        // use, or empty when no date is set.
        builder.AddAttribute(17, "value", Value?.ToString("yyyy-MM-dd") ?? "");
        builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCalendarDateSelected));
        builder.AddAttribute(19, "disabled", Disabled);
        builder.AddAttribute(20, "tabindex", "-1");
        builder.AddElementReferenceCapture(21, reference => calendarPickerRef = reference);
        builder.CloseElement();

        // Кнопка відкриття календаря
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "btn btn-secondary d-flex align-items-center justify-content-center px-2.5");
        builder.AddAttribute(25, "style", "height: 38px; min-width: 38px;");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCalendar));
        builder.AddAttribute(27, "disabled", Disabled);
        builder.AddAttribute(28, "title", "Обрати в календарі");
        builder.AddMarkupContent(29, "<i class=\"bi bi-calendar3\" style=\"color: var(--primary-accent, #4285f4);\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        if (Value.HasValue)
        {
            // The comparison keeps equivalent typing intact. If the user types 5.3.2024 and the
            // parent echoes back 5 March 2024, the text stays as typed; a date set from outside
            // replaces it with 05.03.2024.
            if (TryNormalizeAndParseDate(displayString) != Value)
            {
                displayString = Value.Value.ToString("dd.MM.yyyy");
            }
            isValid = true;
        }
        else
        {
            // With no Value, non-blank text is kept along with its current validity, so an
            // unfinished or rejected entry is not wiped when the parent re-renders.
            if (string.IsNullOrWhiteSpace(displayString))
            {
                displayString = "";
                isValid = true;
            }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Errors are dropped. If the import itself fails, jsModule stays null and the calendar
            // button does nothing.
            try
            {
                // Завантажуємо наш JS-хелпер для динамічного відкриття календаря та безпечної очистки
                jsModule = await JS.InvokeAsync<IJSObjectReference>("import", "./Components/Common/AppDateInput.razor.js");
                await jsModule.InvokeVoidAsync("initDateInput", textInputRef);
            }
            catch { /* Пропускаємо помилки JS-інтеропу */ }
        }
    }

    private async Task OnInputChanged(ChangeEventArgs e)
    {
        var newVal = e.Value?.ToString() ?? "";
        displayString = newVal;

        // Incomplete text such as 05.03 matches no format, so nothing is reported and the field is
        // not marked invalid until blur.
        var parsed = TryNormalizeAndParseDate(newVal);
        if (parsed.HasValue)
        {
            isValid = true;
            await ValueChanged.InvokeAsync(parsed.Value);
        }
        else if (string.IsNullOrWhiteSpace(newVal))
        {
            isValid = true;
            await ValueChanged.InvokeAsync(null);
        }
    }

    private async Task OnInputBlur()
    {
        if (string.IsNullOrWhiteSpace(displayString))
        {
            isValid = true;
            await ValueChanged.InvokeAsync(null);
            return;
        }

        var parsed = TryNormalizeAndParseDate(displayString);
        if (parsed.HasValue)
        {
            isValid = true;
            // Valid text is rewritten to the canonical form; for example, 5/3/24 becomes
            // 05.03.2024.
            displayString = parsed.Value.ToString("dd.MM.yyyy");
            await ValueChanged.InvokeAsync(parsed.Value);
        }
        else
        {
            // Unparseable text stays visible and Value is left unchanged; only the field is
            // flagged.
            isValid = false;
        }
    }

    private async Task OpenCalendar()
    {
        if (jsModule != null)
        {
            try
            {
                await jsModule.InvokeVoidAsync("triggerDatePicker", calendarPickerRef);
            }
            catch { }
        }
    }

    private async Task OnCalendarDateSelected(ChangeEventArgs e)
    {
        // The picker sends yyyy-MM-dd. Any time part is dropped and the date is marked UTC, so it
        // matches typed dates. An empty value, as when the picker is cleared, fails the parse and
        // resets the field to null.
        if (DateTime.TryParse(e.Value?.ToString(), out var parsedDateTime))
        {
            var utcDate = DateTime.SpecifyKind(parsedDateTime.Date, DateTimeKind.Utc);
            displayString = utcDate.ToString("dd.MM.yyyy");
            isValid = true;
            await ValueChanged.InvokeAsync(utcDate);
        }
        else
        {
            displayString = "";
            isValid = true;
            await ValueChanged.InvokeAsync(null);
        }
    }

    // ==========================================
    // ПАРСЕР ТЕКСТОВИХ ФРАГМЕНТІВ ДАТИ
    // ==========================================
    private static DateTime? TryNormalizeAndParseDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Removes the letters р and г wherever they occur. The dotted forms are removed first; if
        // the bare letter were removed first, 05.03.2024 р. would keep its dot as 05.03.2024 . and
        // only the digits-only fallback could still read it.
        var clean = raw.Trim()
                       .Replace("р.", "", StringComparison.OrdinalIgnoreCase)
                       .Replace("р", "", StringComparison.OrdinalIgnoreCase)
                       .Replace("г.", "", StringComparison.OrdinalIgnoreCase)
                       .Replace("г", "", StringComparison.OrdinalIgnoreCase)
                       .Trim();

        // 1. Формат YYYY-MM-DD або YYYY/M/D
        var yyyyMatch = Regex.Match(clean, @"^(\d{4})[-/.](\d{1,2})[-/.](\d{1,2})$");
        // Year-first input, such as 2024-3-5 or 2024/03/05. The three separators may be mixed.
        if (yyyyMatch.Success)
        {
            if (int.TryParse(yyyyMatch.Groups[1].Value, out var year) &&
                int.TryParse(yyyyMatch.Groups[2].Value, out var mon) &&
                int.TryParse(yyyyMatch.Groups[3].Value, out var day))
            {
                return CreateValidDate(year, mon, day);
            }
        }

        // 2. Формат DD.MM.YYYY або DD/M/YY
        var ddMatch = Regex.Match(clean, @"^(\d{1,2})[-/.](\d{1,2})[-/.](\d{2,4})$");
        if (ddMatch.Success)
        {
            if (int.TryParse(ddMatch.Groups[1].Value, out var day) &&
                int.TryParse(ddMatch.Groups[2].Value, out var mon) &&
                int.TryParse(ddMatch.Groups[3].Value, out var year))
            {
                // Two-digit years pivot at 50: 24 becomes 2024 and 87 becomes 1987. A three-digit
                // year is left as it is and then fails the range check.
                if (year < 100)
                {
                    year += year < 50 ? 2000 : 1900;
                }
                return CreateValidDate(year, mon, day);
            }
        }

        // 3. Формат без жодних розділювачів "30122025"
        var digitsOnly = new string(clean.Where(char.IsDigit).ToArray());
        // Digits are gathered from the whole string, so both 30122025 and 30 12 2025 give day 30,
        // month 12, year 2025. Any other digit count is rejected.
        if (digitsOnly.Length == 8)
        {
            if (int.TryParse(digitsOnly.Substring(0, 2), out var day) &&
                int.TryParse(digitsOnly.Substring(2, 2), out var mon) &&
                int.TryParse(digitsOnly.Substring(4, 4), out var year))
            {
                return CreateValidDate(year, mon, day);
            }
        }

        return null;
    }

    private static DateTime? CreateValidDate(int year, int month, int day)
    {
        // Years outside 1900 to 2100 are rejected. The month is checked before DaysInMonth, which
        // throws for a month outside 1 to 12; the day check then rejects dates such as 29.02.2023.
        if (year < 1900 || year > 2100) return null;
        if (month < 1 || month > 12) return null;

        int daysInMonth = DateTime.DaysInMonth(year, month);
        if (day < 1 || day > daysInMonth) return null;

        return DateTime.SpecifyKind(new DateTime(year, month, day), DateTimeKind.Utc);
    }

    public async ValueTask DisposeAsync()
    {
        if (jsModule != null)
        {
            // Disposal errors are ignored so that tearing down the component does not fail on
            // interop.
            try { await jsModule.DisposeAsync(); } catch { }
        }
    }
}
