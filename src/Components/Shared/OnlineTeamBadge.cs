using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElbeDor.Services;

namespace ElbeDor.Components.Shared;

/// <summary>
/// Small pill in the sidebar's organisation box with the number of team members online (from
/// the presence hub); the tooltip lists them. Nothing is shown while the hub is not connected.
/// </summary>
public class OnlineTeamBadge : ComponentBase, IDisposable
{
    [Inject] private PresenceService Presence { get; set; } = default!;

    protected override void OnInitialized()
    {
        Presence.OnOnlineUsersChanged += Refresh;
        Presence.OnStateChanged += HandleStateChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var users = Presence.OnlineUsers;
        if (Presence.State != PresenceConnectionState.Connected || users.Count == 0) return;

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge rounded-pill d-inline-flex align-items-center gap-1");
        builder.AddAttribute(2, "style", "background-color: var(--success-subtle); color: var(--success); font-size: 0.7rem;");
        builder.AddAttribute(3, "title", "Онлайн:\n" + string.Join("\n", users.Select(u => string.IsNullOrWhiteSpace(u.FullName) ? u.Email : $"{u.FullName} ({u.Email})")));
        builder.AddMarkupContent(4, "<i class=\"bi bi-people-fill\"></i>");
        builder.AddContent(5, users.Count);
        builder.CloseElement();
    }

    // The hub raises its events on its own threads.
    private void Refresh() => _ = InvokeAsync(StateHasChanged);

    private void HandleStateChanged(PresenceConnectionState state) => Refresh();

    public void Dispose()
    {
        Presence.OnOnlineUsersChanged -= Refresh;
        Presence.OnStateChanged -= HandleStateChanged;
    }
}
