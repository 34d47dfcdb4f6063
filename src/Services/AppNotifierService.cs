/*
 * Lets components subscribe to an async data-changed event and awaits it on notification.
 */
namespace ElbeDor.Services;

public class AppNotifierService
{
    public event Func<string, Task>? OnDataChangedAsync;

    public async Task NotifyDataChangedAsync(string entityName = "")
    {
        if (OnDataChangedAsync != null)
        {
            await OnDataChangedAsync.Invoke(entityName);
        }
    }
}
