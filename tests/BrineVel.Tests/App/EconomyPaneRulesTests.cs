/*
 * Checks small rules behind the economy pane. View preferences round-trip through a JSON file, and
 * a file that cannot be parsed reads back as the shared Empty instance. The revocation marker
 * overwrites whatever file is already there, and the auto-refresh loop retries a failed sync after
 * its short delay instead of the full interval. Sync status codes map to fixed user-facing
 * messages. Each test works under a fresh temp directory that Dispose removes.
 */
using BrineVel.App;

namespace BrineVel.Tests.App;

public sealed class EconomyPaneRulesTests : IDisposable
{
    /// <summary>
    /// A GUID suffix gives every test instance its own directory, so instances do not share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinevel-economy-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    [Fact]
    public void View_preferences_round_trip_and_a_damaged_file_reads_as_empty()
    {
        var path = Path.Combine(_root, "economy-preferences", "account.json");
        // The economy-preferences directory does not exist yet, so Save has to create it for this
        // test to pass.
        new EconomyViewPreferences("price-desc", ["df-tid-1001", "df-tid-2001"]).Save(path);

        var read = EconomyViewPreferences.Read(path);
        Assert.Equal("price-desc", read.Sort);
        Assert.Equal(["df-tid-1001", "df-tid-2001"], read.Favorites);

        // Truncated JSON: Read must return the very Empty instance (Assert.Same checks identity),
        // not a new empty object.
        File.WriteAllText(path, "{\"sort\":");
        Assert.Same(EconomyViewPreferences.Empty, EconomyViewPreferences.Read(path));
    }

    [Fact]
    public void Revocation_marker_replaces_an_older_file_with_the_plain_marker()
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, "account.revoked");
        // The old text is longer than the marker, so a write that did not truncate would leave
        // trailing characters behind.
        File.WriteAllText(path, "an older and longer marker");

        new EconomyCacheFileSystem().WriteRevocationMarker(path);

        Assert.Equal("revoked", File.ReadAllText(path));
    }

    [Fact]
    public async Task Refresh_loop_retries_a_failed_sync_soon_and_waits_the_interval_after_success()
    {
        var calls = 0;
        var second = new TaskCompletionSource();
        using var cancellation = new CancellationTokenSource();
        // After the sync delegate come a one-hour TimeSpan, a 20 ms TimeSpan and a delegate
        // returning TimeSpan.Zero; only the short delay can bring a second call within the test's
        // wait.
        var loop = new PriceAutoRefreshLoop(_ =>
        {
            // The first sync fails, the second succeeds.
            if (Interlocked.Increment(ref calls) == 2) second.TrySetResult();
            return Task.FromResult(calls >= 2);
        }, TimeSpan.FromHours(1), TimeSpan.FromMilliseconds(20), () => TimeSpan.Zero);

        loop.Start(cancellation.Token);
        loop.RequestNow();
        await second.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The extra 300 ms would let a third call through if success did not put the loop back on
        // the one-hour wait.
        await Task.Delay(300);

        Assert.Equal(2, calls);
        // A second Start on a running loop is expected to throw.
        Assert.Throws<InvalidOperationException>(() => loop.Start(cancellation.Token));
        cancellation.Cancel();
        // Completion finishes after cancellation; the timeout keeps a hung loop from hanging the
        // test run.
        await loop.Completion.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("release_config_missing", "缺少发布配置；当前仅使用本地价格 LKG。")]
    [InlineData("release_key_not_approved", "价格发布配置或签名信任校验失败；已保留本地 LKG。")]
    [InlineData("signature_invalid", "价格包签名或完整性校验失败；已拒绝新包并保留 LKG。")]
    [InlineData("etag_mismatch", "价格包签名或完整性校验失败；已拒绝新包并保留 LKG。")]
    [InlineData("http_503", "价格服务器返回异常状态（http_503）；已保留本地 LKG。")]
    [InlineData("trust_missing", "价格同步未完成（trust_missing）；已保留本地 LKG。")]
    public void Sync_status_codes_map_to_their_message(string? code, string message) =>
        Assert.Equal(message, PriceStatusMessageMapper.Describe(code));
}
