// Stand-in for the program's cloud presence hub (SignalR, hubs/presence): who of the organisation is online
// (OnlineUsersList on connect, UserJoined / UserLeft to the others) and BroadcastDataChanged relayed as DataChanged to
// the organisation's other connections. The token comes as access_token in the query or as a Bearer header.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

namespace Servers;

public record OnlineUserItem(string Email, string FullName, DateTime ConnectedAt);

public sealed class PresenceHub(CloudStore store) : Hub
{
    /// <summary>Maps the hub behind a check that answers 401 to negotiate and connect requests without a valid token.</summary>
    public static void MapPresenceHub(WebApplication app)
    {
        app.UseWhen(ctx => ctx.Request.Path.StartsWithSegments("/hubs/presence"), branch => branch.Use(async (ctx, next) =>
        {
            var s = ctx.RequestServices.GetRequiredService<CloudStore>();
            bool valid;
            lock (s.Gate) valid = s.Resolve(CloudStore.TokenOf(ctx)) != null;
            if (valid) await next();
            else ctx.Response.StatusCode = 401;
        }));
        app.MapHub<PresenceHub>("/hubs/presence");
    }

    private static readonly ConcurrentDictionary<string, (int TenantId, OnlineUserItem User)> Online = new();

    private static string Group(int tenantId) => "tenant-" + tenantId;

    private static List<OnlineUserItem> UsersOf(int tenantId) => Online.Values.Where(c => c.TenantId == tenantId)
        .GroupBy(c => c.User.Email).Select(g => g.OrderBy(c => c.User.ConnectedAt).First().User).ToList();

    public override async Task OnConnectedAsync()
    {
        (User User, Tenant Tenant, Membership Membership)? session;
        lock (store.Gate) session = store.Resolve(CloudStore.TokenOf(Context.GetHttpContext()!));
        if (session is not { } x) return;
        var tenantId = x.Tenant.Id;
        var me = new OnlineUserItem(x.User.Email, x.User.FullName, DateTime.UtcNow);
        var alreadyOnline = UsersOf(tenantId).Any(u => u.Email == me.Email);
        Online[Context.ConnectionId] = (tenantId, me);
        await Groups.AddToGroupAsync(Context.ConnectionId, Group(tenantId));
        await Clients.Caller.SendAsync("OnlineUsersList", UsersOf(tenantId));
        if (!alreadyOnline) await Clients.OthersInGroup(Group(tenantId)).SendAsync("UserJoined", me);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (Online.TryRemove(Context.ConnectionId, out var c) && !UsersOf(c.TenantId).Any(u => u.Email == c.User.Email))
            await Clients.Group(Group(c.TenantId)).SendAsync("UserLeft", c.User);
    }

    public async Task BroadcastDataChanged(string entityName)
    {
        if (Online.TryGetValue(Context.ConnectionId, out var c))
            await Clients.OthersInGroup(Group(c.TenantId)).SendAsync("DataChanged", entityName);
    }
}
