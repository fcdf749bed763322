/*
 * Turns a session snapshot into display strings for the account view. The login label comes from
 * the session state alone. If there is a profile, the entitlement status and expiry come from the
 * first matching entitlement. The caller passes now, so the result depends only on the snapshot
 * and that instant.
 */
using BrineVel.Auth;

namespace BrineVel.App;

/// <summary>
/// The account summary the account view shows. The entitlement read is the session's own rule:
/// the "model_use" entitlement of the "internal" channel, active, ValidFrom inclusive and
/// ValidUntil exclusive.
/// </summary>
internal sealed record AccountProfilePresentation(
    string Username,
    string LoginState,
    string Entitlement,
    bool EntitlementActive,
    string Expiry)
{
    public static AccountProfilePresentation From(ProductSessionSnapshot snapshot, DateTimeOffset now)
    {
        var profile = snapshot.Profile;
        // Three states share the signed-in label, so an account that lacks or has outlived its
        // model entitlement still shows as logged in; unlisted states fall to the signed-out
        // label.
        var loginState = snapshot.State switch
        {
            ProductSessionState.Authenticated or ProductSessionState.NoModelEntitlement or ProductSessionState.EntitlementExpired => "已登录",
            ProductSessionState.Restoring => "正在恢复登录…",
            ProductSessionState.DeviceRevoked => "当前设备已被撤销",
            ProductSessionState.OfflineAuthenticationRequired => "登录已失效，请重新登录",
            ProductSessionState.LicenseExpired => "模型许可已到期",
            ProductSessionState.ConfigurationError => "客户端配置异常",
            _ => "未登录",
        };
        if (profile is null)
        {
            return new("—", loginState, "—", false, "—");
        }

        // Only the first matching entitlement is read; later duplicates are ignored.
        var entitlement = profile.Entitlements.FirstOrDefault(value =>
            string.Equals(value.Feature, "model_use", StringComparison.Ordinal) &&
            string.Equals(value.Channel, "internal", StringComparison.Ordinal));
        if (entitlement is null)
        {
            return new(profile.Username, loginState, "无模型授权", false, "—");
        }

        // The checks run in order, so an inactive entitlement reports as not enabled even if its
        // dates are also out of range.
        var status = !string.Equals(entitlement.Status, "active", StringComparison.OrdinalIgnoreCase) ? "授权未启用"
            : entitlement.ValidFrom > now ? "授权尚未生效"
            : entitlement.ValidUntil <= now ? "授权已到期"
            : "模型授权有效";
        // A null ValidUntil shows as long-term; otherwise the end shows in local time to the
        // minute.
        var expiry = entitlement.ValidUntil is { } until ? until.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "长期有效";
        return new(profile.Username, loginState, status, status == "模型授权有效", expiry);
    }
}
