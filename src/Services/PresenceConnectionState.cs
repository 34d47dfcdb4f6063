/*
 * Presence connection lifecycle states; Disconnected is the zero default.
 */
namespace ElbeDor.Services;


public enum PresenceConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting
}
