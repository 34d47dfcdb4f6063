using System;

namespace ElbeDor.Services;

/// <summary>Выбрасывается при попытке входа без подтверждённого email.</summary>
public class EmailNotConfirmedException : Exception
{
    /// <summary>Email пользователя, которому отправлено письмо с подтверждением.</summary>
    public string Email { get; }

    /// <summary>
    /// Carries the address so the caller can tell the user where the confirmation letter went.
    /// </summary>
    public EmailNotConfirmedException(string email, string message) : base(message)
    {
        Email = email;
    }
}
