/*
 * Drives a multi-step sign-in panel whose login, registration, email verification,
 * forgotten-password and reset-by-code screens are chosen by one enum field. Each submit handler
 * follows the same pattern: return if a request is already running, clear the messages, set the
 * busy flag and re-render, call the injected auth service, then fire OnSuccess or keep the
 * exception's message, and finally clear the busy flag. Login and registration can hand off to the
 * verification screen, which shares verificationEmail and the resend countdown with them. A
 * background timer counts the countdown down once per second and is disposed with the component.
 */
using Microsoft.AspNetCore.Components;
using ElbeDor.Services;

namespace ElbeDor.Components.Common;

public partial class AuthPage : IDisposable
{
    private enum AuthScreen    {
        Login,
        Register,
        VerifyEmail,
        ForgotPassword,
        ResetPasswordWithCode
    }

    /// <summary>
    /// Changed only through SetScreen, so every screen switch also resets both message fields.
    /// </summary>
    private AuthScreen currentScreen = AuthScreen.Login;
    /// <summary>
    /// Shared busy flag: every submit handler returns at once while it is true, which blocks double
    /// submission across all screens.
    /// </summary>
    private bool isLoading = false;
    private string? errorMessage = null;
    private string? infoMessage = null;
    private bool rememberMe = true;

    // Поля форми Входу
    private string loginEmail = string.Empty;
    private string loginPassword = string.Empty;

    // Поля форми Реєстрації
    private string regFullName = string.Empty;
    private string regCompany = string.Empty;
    private string regEmail = string.Empty;
    private string regPassword = string.Empty;

    // Поля верифікації та відновлення пароля
    private string verificationEmail = string.Empty;
    private string verificationCode = string.Empty;
    private string forgotPasswordEmail = string.Empty;
    private string resetCode = string.Empty;
    private string newResetPassword = string.Empty;
    /// <summary>
    /// Seconds left before another code may be requested; StartResendCooldown sets it to 60 and the
    /// timer lowers it.
    /// </summary>
    private int resendCooldown = 0;
    private System.Threading.Timer? cooldownTimer;
    [Parameter]
    public EventCallback OnSuccess { get; set; }

    [Inject] private AuthService Auth { get; set; } = default!;

    /// <summary>
    /// Clears both messages on every switch, including any message assigned just before the call.
    /// </summary>
    private void SetScreen(AuthScreen screen)
    {
        currentScreen = screen;
        errorMessage = null;
        infoMessage = null;
    }

    private void OpenForgotPassword()
    {
        // Carries a non-blank login email over into the reset form; otherwise the field starts
        // empty.
        forgotPasswordEmail = !string.IsNullOrWhiteSpace(loginEmail) ? loginEmail : "";
        SetScreen(AuthScreen.ForgotPassword);
    }

    private async Task HandleLogin()
    {
        if (isLoading) return;

        errorMessage = null;
        infoMessage = null;
        isLoading = true;
        // Re-renders before the await so the busy state shows while the request is pending.
        StateHasChanged();

        try
        {
            await Auth.LoginAsync(loginEmail, loginPassword, rememberMe);
            await OnSuccess.InvokeAsync();
        }
        catch (ElbeDor.Services.EmailNotConfirmedException ex)
        {
            // An unconfirmed account sends the user to verification, using the email carried by
            // the exception rather than the typed one.
            verificationEmail = ex.Email;
            infoMessage = ex.Message;
            StartResendCooldown();
            SetScreen(AuthScreen.VerifyEmail);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
        finally
        {
            // Runs on success, failure and the verification hand-off alike, so the busy flag never
            // stays set.
            isLoading = false;
            StateHasChanged();
        }
    }

    private async Task HandleRegister()
    {
        if (isLoading) return;

        errorMessage = null;
        infoMessage = null;
        isLoading = true;
        StateHasChanged();

        try
        {
            var result = await Auth.RegisterAsync(regEmail, regPassword, regCompany, regFullName);
            
            if (result.RequireEmailVerification)
            {
                // The typed email is the fallback when the result carries none.
                verificationEmail = result.Email ?? regEmail;
                infoMessage = result.Message ?? "Код надіслано на вашу пошту!";
                StartResendCooldown();
                SetScreen(AuthScreen.VerifyEmail);
            }
            else
            {
                await OnSuccess.InvokeAsync();
            }
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    private async Task HandleVerifyEmail()
    {
        if (isLoading) return;

        errorMessage = null;
        infoMessage = null;
        isLoading = true;
        StateHasChanged();

        try
        {
            await Auth.VerifyEmailAsync(verificationEmail, verificationCode, rememberMe);
            await OnSuccess.InvokeAsync();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    private async Task HandleResendCode()
    {
        // No resend while the countdown is above zero or a request is running; infoMessage is left
        // as is until a successful resend replaces it.
        if (resendCooldown > 0 || isLoading) return;

        errorMessage = null;
        isLoading = true;
        StateHasChanged();

        try
        {
            await Auth.ResendCodeAsync(verificationEmail);
            infoMessage = "Новий код успішно відправлено на пошту!";
            StartResendCooldown();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    private void StartResendCooldown()
    {
        resendCooldown = 60;
        // Disposing the previous timer first keeps a single countdown ticking when the cooldown
        // restarts.
        cooldownTimer?.Dispose();
        // Fires first after one second, then every second: from 60 the count reaches 0 on the 60th
        // tick, and the 61st tick disposes the timer.
        cooldownTimer = new System.Threading.Timer(async _ =>
        {
            if (resendCooldown > 0)
            {
                resendCooldown--;
                // The callback runs on a thread-pool thread, so the re-render is marshalled
                // through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
            else
            {
                cooldownTimer?.Dispose();
                cooldownTimer = null;
            }
        }, null, 1000, 1000);
    }

    private async Task HandleForgotPasswordSubmit()
    {
        if (isLoading) return;

        errorMessage = null;
        infoMessage = null;
        isLoading = true;
        StateHasChanged();

        try
        {
            await Auth.ForgotPasswordAsync(forgotPasswordEmail);
            infoMessage = "Код для скидання пароля надіслано на " + forgotPasswordEmail;
            SetScreen(AuthScreen.ResetPasswordWithCode);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    private async Task HandleResetPasswordSubmit()
    {
        if (isLoading) return;

        errorMessage = null;
        infoMessage = null;
        isLoading = true;
        StateHasChanged();

        try
        {
            // Uses the email from the forgot-password screen and passes true as the last argument,
            // regardless of rememberMe.
            await Auth.ResetPasswordAsync(forgotPasswordEmail, resetCode, newResetPassword, true);
            await OnSuccess.InvokeAsync();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    public void Dispose()
    {
        // Stops the countdown so no further ticks re-render this component after it is removed.
        cooldownTimer?.Dispose();
        cooldownTimer = null;
    }
}
