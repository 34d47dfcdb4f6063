/*
 * Raises an OnShow event carrying a new ToastMessage for each success, error, warning or info
 * request, with a level-specific default title.
 */
using System;

namespace ElbeDor.Services;

public class ToastMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public ToastLevel Level { get; set; } = ToastLevel.Info;
    /// <summary>
    /// Set to local time when the message is created; Id is a fresh Guid for each message.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class ToastService
{
    public event Action<ToastMessage> OnShow;

    public void ShowSuccess(string message, string title = "Успішно") =>
        TriggerToast(message, title, ToastLevel.Success);

    public void ShowError(string message, string title = "Помилка") =>
        TriggerToast(message, title, ToastLevel.Error);

    public void ShowWarning(string message, string title = "Увага") =>
        TriggerToast(message, title, ToastLevel.Warning);

    public void ShowInfo(string message, string title = "Інформація") =>
        TriggerToast(message, title, ToastLevel.Info);

    private void TriggerToast(string message, string title, ToastLevel level)
    {
        // With no subscriber, the message is dropped silently; nothing is queued for listeners
        // that subscribe later.
        OnShow?.Invoke(new ToastMessage { Message = message, Title = title, Level = level });
    }
}
