/*
 * Toast notification severity; Success is the zero default value.
 */
namespace ElbeDor.Services;

public enum ToastLevel
{
    Success,
    Error,
    Warning,
    Info
}
