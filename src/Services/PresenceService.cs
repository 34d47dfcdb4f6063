/*
 * Keeps a live SignalR connection to the tenant's presence hub and mirrors the server's list of
 * online users into a local, lock-guarded list. A tenant mode change either restarts the
 * connection or tears it down. Connecting and stopping are serialized by one semaphore so they
 * cannot overlap. Hub messages replace, add to or remove from the list, or forward "DataChanged"
 * to the app notifier. Every change to the list or to the connection state raises an event for
 * subscribers.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ElbeDor.Services
{
    /// <summary>
    /// Email is the identity key: joins and leaves match users by Email, ignoring case, never by
    /// FullName.
    /// </summary>
    public record OnlineUserItem(string Email, string FullName, DateTime ConnectedAt);

    public class PresenceService : IAsyncDisposable
    {
        private readonly TenantProvider _tenantProvider;
        private readonly ElbeDorApiClient _apiClient;
        private readonly AppNotifierService _notifier;
        private readonly ToastService _toast;
        
        private HubConnection? _hubConnection;
        /// <summary>
        /// Allows one holder at a time, so StartConnectionAsync and StopConnectionAsync never build
        /// and dispose a connection at the same moment.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _connectionLock = new(1, 1);
        /// <summary>
        /// Written from hub callbacks and from stop and close paths, so every access locks on the
        /// list itself.
        /// </summary>
        private readonly List<OnlineUserItem> _onlineUsers = new();

        public event Action? OnOnlineUsersChanged;
        public event Action<PresenceConnectionState>? OnStateChanged;

        public PresenceConnectionState State { get; private set; } = PresenceConnectionState.Disconnected;
        public IReadOnlyList<OnlineUserItem> OnlineUsers
        {
            get
            {
                lock (_onlineUsers)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while hub
                    // messages keep changing the live list.
                    return _onlineUsers.ToList();
                }
            }
        }

        public PresenceService(TenantProvider tenantProvider, ElbeDorApiClient apiClient, AppNotifierService notifier, ToastService toast)
        {
            _tenantProvider = tenantProvider;
            _apiClient = apiClient;
            _notifier = notifier;
            _toast = toast;
            
            // This subscription is removed in DisposeAsync, so mode changes cannot start a
            // connection after disposal.
            _tenantProvider.OnModeChanged += HandleModeChanged;
        }

        private void HandleModeChanged()
        {
            if (_tenantProvider.IsCloudActive)
            {
                // Both calls are fire-and-forget, so the event handler returns at once and the
                // connection work finishes later.
                _ = RestartConnectionAsync();
            }
            else
            {
                _ = StopConnectionAsync();
            }
        }

        public async Task RestartConnectionAsync()
        {
            await StopConnectionAsync();
            await StartConnectionAsync();
        }

        public async Task StartConnectionAsync()
        {
            // Without a cloud tenant and a non-blank tenant database, the method returns without
            // taking the lock, and State is left unchanged.
            if (!_tenantProvider.HasCloudTenant || string.IsNullOrWhiteSpace(_tenantProvider.CurrentTenantDb))
            {
                return;
            }

            await _connectionLock.WaitAsync();
            try
            {
                // An existing connection that is connecting, connected or reconnecting is kept as
                // is. The early return still releases the semaphore in the finally block.
                if (_hubConnection != null && _hubConnection.State != HubConnectionState.Disconnected)
                {
                    return;
                }

                SetState(PresenceConnectionState.Connecting);

                var baseUrl = _tenantProvider.ApiBaseUrl.TrimEnd('/');
                var hubUrl = $"{baseUrl}/hubs/presence";

                // The five retry delays are 0, 2, 5, 10 and 20 seconds. If reconnecting still
                // fails after them, the Closed handler below runs.
                _hubConnection = new HubConnectionBuilder()
                    .WithUrl(hubUrl, options =>
                    {
                        // The token is read each time the client asks for it, so a connect or
                        // reconnect uses the API client's current token.
                        options.AccessTokenProvider = () =>
                        {
                            return Task.FromResult(_apiClient.CurrentToken);
                        };
                    })
                    .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20) })
                    .Build();

                // Reconnecting and Reconnected change only State. The user list is kept until the
                // connection closes.
                _hubConnection.Reconnecting += (ex) =>
                {
                    SetState(PresenceConnectionState.Reconnecting);
                    return Task.CompletedTask;
                };

                _hubConnection.Reconnected += (connectionId) =>
                {
                    SetState(PresenceConnectionState.Connected);
                    _toast.ShowSuccess("З'єднання з сервером присутності відновлено", "Онлайн");
                    return Task.CompletedTask;
                };

                // Clears the list so the UI never shows users from a connection that is gone.
                _hubConnection.Closed += (ex) =>
                {
                    SetState(PresenceConnectionState.Disconnected);
                    lock (_onlineUsers)
                    {
                        _onlineUsers.Clear();
                    }
                    OnOnlineUsersChanged?.Invoke();
                    return Task.CompletedTask;
                };

                // Реєструємо обробники подій
                _hubConnection.On<List<OnlineUserItem>>("OnlineUsersList", (users) =>
                {
                    // A full list from the server replaces the local one entirely.
                    lock (_onlineUsers)
                    {
                        _onlineUsers.Clear();
                        _onlineUsers.AddRange(users);
                    }
                    OnOnlineUsersChanged?.Invoke();
                });

                _hubConnection.On<OnlineUserItem>("UserJoined", (user) =>
                {
                    lock (_onlineUsers)
                    {
                        // The duplicate check keeps one entry per email. The toast and the event
                        // still fire for a repeated join.
                        if (!_onlineUsers.Any(u => u.Email.Equals(user.Email, StringComparison.OrdinalIgnoreCase)))
                        {
                            _onlineUsers.Add(user);
                        }
                    }
                    _toast.ShowInfo($"🟢 {user.FullName} увійшов(-ла) в систему", "Інформація");
                    OnOnlineUsersChanged?.Invoke();
                });

                _hubConnection.On<OnlineUserItem>("UserLeft", (user) =>
                {
                    lock (_onlineUsers)
                    {
                        // RemoveAll drops every entry with that email, whatever its case.
                        _onlineUsers.RemoveAll(u => u.Email.Equals(user.Email, StringComparison.OrdinalIgnoreCase));
                    }
                    _toast.ShowInfo($"⚪ {user.FullName} вийшов(-ла) із системи", "Інформація");
                    OnOnlineUsersChanged?.Invoke();
                });

                _hubConnection.On<string>("DataChanged", async (entityName) =>
                {
                    await _notifier.NotifyDataChangedAsync(entityName);
                });

                // If StartAsync throws, the catch sets Disconnected, and the built connection
                // stays in _hubConnection with its handlers attached.
                await _hubConnection.StartAsync();
                SetState(PresenceConnectionState.Connected);
            }
            catch (Exception)
            {
                SetState(PresenceConnectionState.Disconnected);
            }
            finally
            {
                _connectionLock.Release();
            }
        }

        /// <summary>
        /// Sends only while fully connected. Otherwise it does nothing, and any failure is
        /// swallowed, so callers never see an exception.
        /// </summary>
        public async Task BroadcastDataChangedAsync(string entityName)
        {
            if (_hubConnection != null && _hubConnection.State == HubConnectionState.Connected)
            {
                try
                {
                    await _hubConnection.InvokeAsync("BroadcastDataChanged", entityName);
                }
                catch (Exception)
                {
                    // Ігноруємо помилки трансляції
                }
            }
        }

        /// <summary>
        /// Errors while stopping or disposing are ignored. The field is cleared in the inner
        /// finally block, so the next start always builds a new connection.
        /// </summary>
        public async Task StopConnectionAsync()
        {
            await _connectionLock.WaitAsync();
            try
            {
                if (_hubConnection != null)
                {
                    try
                    {
                        await _hubConnection.StopAsync();
                        await _hubConnection.DisposeAsync();
                    }
                    catch { }
                    finally
                    {
                        _hubConnection = null;
                    }
                }

                lock (_onlineUsers)
                {
                    _onlineUsers.Clear();
                }
                SetState(PresenceConnectionState.Disconnected);
                OnOnlineUsersChanged?.Invoke();
            }
            finally
            {
                _connectionLock.Release();
            }
        }

        /// <summary>
        /// Subscribers hear every state set, even when the new state equals the old one.
        /// </summary>
        private void SetState(PresenceConnectionState newState)
        {
            State = newState;
            OnStateChanged?.Invoke(newState);
        }

        public async ValueTask DisposeAsync()
        {
            // Unsubscribes first, so a mode change cannot restart the connection while it is being
            // stopped.
            _tenantProvider.OnModeChanged -= HandleModeChanged;
            await StopConnectionAsync();
            // The semaphore is disposed only after StopConnectionAsync has released it.
            _connectionLock.Dispose();
        }
    }
}
