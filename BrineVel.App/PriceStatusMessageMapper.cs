/*
 * Maps a sync status code to a Chinese message for the user, echoing unrecognised codes.
 */
namespace BrineVel.App;

/// <summary>User-visible Chinese description for machine-readable sync statuses.</summary>
internal static class PriceStatusMessageMapper
{
    /// <summary>
    /// Null or empty gives an empty string. Exact codes win, so "price_tls_failed" never reaches
    /// the substring checks, and "http_signature" lands in the signature arm, not the HTTP one.
    /// </summary>
    public static string Describe(string? code) => code switch
    {
        "release_config_missing" => "缺少发布配置；当前仅使用本地价格 LKG。",
        "release_config_invalid" or "release_config_size_invalid"
            or "release_config_not_approved" or "release_key_not_approved"
            => "价格发布配置或签名信任校验失败；已保留本地 LKG。",
        "network_or_tls_failed" => "价格服务器网络或 TLS 连接失败；已保留本地 LKG。",
        "price_dns_failed" => "价格服务器域名解析失败，请稍后重试。",
        "price_tls_failed" => "价格服务器安全连接失败，请稍后重试。",
        "price_network_failed" => "价格服务器网络连接失败，请稍后重试。",
        null or "" => string.Empty,
        _ when code.Contains("signature", StringComparison.Ordinal)
            || code.StartsWith("signing_", StringComparison.Ordinal)
            || code.Contains("integrity", StringComparison.Ordinal)
            || code == "etag_mismatch"
        => "价格包签名或完整性校验失败；已拒绝新包并保留 LKG。",
        var value when value.StartsWith("http_", StringComparison.Ordinal)
            => $"价格服务器返回异常状态（{value}）；已保留本地 LKG。",
        _ => $"价格同步未完成（{code}）；已保留本地 LKG。",
    };
}
