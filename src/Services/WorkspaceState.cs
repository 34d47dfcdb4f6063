/*
 * Workspace lifecycle from NotInitialized to Ready, plus DegradedOffline.
 */
namespace ElbeDor.Services;

public enum WorkspaceState
{
    NotInitialized,
    Initializing,
    Ready,
    DegradedOffline
}
