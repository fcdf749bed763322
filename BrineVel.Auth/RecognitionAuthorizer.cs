/*
 * Decides whether recognition may run by checking the account session first and then the local
 * model state, returning the first failing check as a denied decision with a reason code and a
 * user-facing message. Evaluate calls EvaluateIdentity first, so model checks run only for an
 * allowed identity. The model snapshot is pulled through the delegate on each call, so each
 * evaluation sees current state.
 */
namespace BrineVel.Auth;

/// <summary>
/// Joins local model/license state with the account session.
/// A locally verified model never implies a logged-in or paid user.
/// </summary>
public sealed record ModelAuthorizationSnapshot(
    bool PackageSignatureValid,
    bool LicenseSignatureValid,
    bool DeviceBindingValid,
    bool SessionReady,
    DateTimeOffset LicenseExpiresAt,
    string PackageId);

public sealed class RecognitionAuthorizer
{
    private readonly ProductAccountSession account;
    private readonly Func<ModelAuthorizationSnapshot> modelState;
    private readonly TimeProvider timeProvider;

    public RecognitionAuthorizer(
        ProductAccountSession account,
        Func<ModelAuthorizationSnapshot> modelState,
        TimeProvider? timeProvider = null)
    {
        this.account = account ?? throw new ArgumentNullException(nameof(account));
        this.modelState = modelState ?? throw new ArgumentNullException(nameof(modelState));
        // Without an explicit provider, license expiry is judged against the account session's own
        // authorization clock.
        this.timeProvider = timeProvider ?? account.AuthorizationTime;
    }

    public RecognitionGateDecision Evaluate()
    {
        var identity = EvaluateIdentity();
        if (!identity.Allowed) return identity;

        // Invoked per evaluation rather than cached, so a newly loaded or re-verified model is
        // picked up on the next call.
        var model = modelState();
        if (!model.PackageSignatureValid || !model.LicenseSignatureValid || !model.DeviceBindingValid)
            return new RecognitionGateDecision(false, "model_not_verified", "模型包或设备许可尚未完成安全验证。");
        // Uses <= so a license expiring exactly now already counts as expired.
        if (model.LicenseExpiresAt <= timeProvider.GetUtcNow())
            return new RecognitionGateDecision(false, "license_expired", "模型许可已到期，请联网续租。");
        // Checked after signatures and expiry, so an expired but unloaded model reports
        // license_expired rather than model_not_loaded.
        if (!model.SessionReady)
            return new RecognitionGateDecision(false, "model_not_loaded", "模型尚未解密并通过兼容性检查。");
        return RecognitionGateDecision.Permit();
    }

    /// <summary>
    /// Account, entitlement, and device checks that do not require the optional
    /// model package/license. Users can log in before downloading the model.
    /// </summary>
    public RecognitionGateDecision EvaluateIdentity()
    {
        var session = account.Snapshot;
        // A missing profile wins over every session state, so a logged-out user always gets
        // login_required.
        if (session.Profile is null)
            return new RecognitionGateDecision(false, "login_required", "请先登录账号，再开启识别。");
        if (session.State == ProductSessionState.DeviceRevoked)
            return new RecognitionGateDecision(false, "device_revoked", "当前设备已被撤销，识别已锁定。");
        if (session.State is ProductSessionState.EntitlementExpired or ProductSessionState.NoModelEntitlement)
            return new RecognitionGateDecision(false, "entitlement_required", "当前账号没有有效的模型授权。");
        // Catches any remaining state other than Authenticated; the revocation and entitlement
        // checks must stay above it to keep their specific codes.
        if (session.State != ProductSessionState.Authenticated)
            return new RecognitionGateDecision(false, "authentication_required", "账号状态需要重新验证。");

        return RecognitionGateDecision.Permit();
    }
}
