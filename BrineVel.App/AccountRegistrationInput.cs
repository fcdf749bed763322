namespace BrineVel.App;

/// <summary>Checks the registration form before anything is sent.</summary>
internal static class AccountRegistrationInput
{
    /// <summary>
    /// Returns the account name trimmed, as the session sends it; an empty name or password, or a
    /// confirmation that differs from the password, throws with the message the view shows.
    /// </summary>
    public static string ValidateAndNormalize(string? username, string? password, string? confirmation)
    {
        var normalized = (username ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("请输入账号。");
        }
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("请输入密码。");
        }
        if (!string.Equals(password, confirmation, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("两次输入的密码不一致。");
        }
        return normalized;
    }
}
