// Helpers for AppDateInput: the typed date field and the hidden native calendar.

// Typed field: only digits and the separators . / - (control keys and shortcuts pass); focus selects the text.
export function initDateInput(el) {
    if (!el) return;
    el.addEventListener('keydown', e => {
        if (e.key.length === 1 && !e.ctrlKey && !e.metaKey && !/[0-9./-]/.test(e.key)) e.preventDefault();
    });
    el.addEventListener('focus', () => el.select());
}

// Opens the hidden <input type="date">; the pick raises its change event, which C# handles.
export function triggerDatePicker(el) {
    if (!el) return;
    try {
        if (el.showPicker) el.showPicker();
        else { el.focus(); el.click(); }
    } catch { }
}
