/*
 * Checks that ModelPreparationCoordinator prepares nothing when the account lacks entitlement or
 * the model trust configuration is absent. A signed-in session is built against the in-memory auth
 * server, and the coordinator gets a build delegate that counts its calls. PrepareAsync is
 * expected to return false and report the given state and error code. It must also send no
 * model-service request and leave Current null.
 */
using BrineVel.App;
using BrineVel.Auth;
using BrineVel.Platform.Windows;
using static BrineVel.Tests.Auth.AuthData;

namespace BrineVel.Tests.App;

public sealed class ModelPreparationTests
{
    /// <summary>
    /// Without entitlement nothing is asked of the model service; with it, a trust configuration
    /// that is not the pinned one (here: none beside the program) still prepares nothing.
    /// </summary>
    [Theory]
    [InlineData("revoked", "Idle", "entitlement_required")]
    [InlineData("active", "ConfigurationMissing", "model_configuration_missing")]
    public async Task Preparation_refuses_to_activate_without_entitlement_or_pinned_configuration(
        string entitlementStatus, string state, string code)
    {
        // The server's account response carries the given entitlement status.
        var (session, server, _) = SignedInServer(Me(entitlementStatus));
        await session.LoginAsync("alice", "secret-pass");
        // A fresh root that the test never creates, so the model-trust.json path given below
        // points at no file.
        var root = Path.Combine(Path.GetTempPath(), "brinevel-models-" + Guid.NewGuid().ToString("N"));
        var profile = new ClientRuntimeProfile("production", false, ProductAccountApi.ProductionOrigin, root, "1.3.6");
        // Counts build delegate calls; the test expects zero.
        var built = 0;
        using var models = new ModelPreparationCoordinator(new AppAccountRuntime(session, new DeviceKeyService()), profile,
            (_, _, _) => { built++; return Task.FromResult<IDisposable>(new MemoryStream()); },
            Path.Combine(root, "model-trust.json"));

        Assert.False(await models.PrepareAsync());

        Assert.Equal(state, models.Snapshot.State.ToString());
        Assert.Equal(code, models.Snapshot.ErrorCode);
        Assert.Equal(0, built);
        Assert.DoesNotContain(server.Requests, request => request.Route.Contains("/models/"));
        Assert.Null(models.Current);
    }
}
