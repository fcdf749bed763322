/*
 * Reports startup protection exits to the account service when the tool guard is enabled: a
 * blocked start records an exit, and each call then flushes stored records in the background.
 */
using System.Net.Http;
using BrineVel.Platform.Windows;

namespace BrineVel.App;

internal static class StartupExitStatistics
{
    internal const bool UploadEnabled = true;
    /// <summary>
    /// Static so all calls share one client; the 2-second timeout bounds how long a background
    /// flush can hold a connection.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        UseCookies = false,
        AllowAutoRedirect = false,
        UseDefaultCredentials = false
    }) { Timeout = TimeSpan.FromSeconds(2) };
    internal static void Begin(bool blocked)
    {
        if (!StartupToolGuard.IsEnabled)
        {
            return;
        }

        try
        {
            ClientRuntimeProfile runtimeProfile = ClientRuntimeProfile.Resolve();
            Uri endpoint = new(runtimeProfile.AccountServiceOrigin, "/api/v1/client/protection-exits");
            BrineVel.ClientObservability.ProtectionExitReporter reporter = new(
                runtimeProfile.LocalRoot,
                Http,
                endpoint);
            if (blocked)
            {
                reporter.RecordExit();
            }

            // The flush is not awaited, so exit is not delayed; exceptions thrown inside this task
            // are not caught by the handler below.
            _ = Task.Run(() => reporter.FlushAsync());
        }
        catch (Exception)
        {
            // 退出统计不能反过来影响退出。
        }
    }
}
