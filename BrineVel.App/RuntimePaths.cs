/*
 * Works out where the client package's assets should be, taking the parent of the application's
 * base directory as the release root, and checks them only when asked. Resolve only computes
 * paths; RequireIconManifest and RequirePriceRoot then confirm that the path exists and is not a
 * reparse point. Each failure throws RuntimeAssetException with a short code, the package-relative
 * path and the absolute path expected, plus a user-facing message.
 */
using System;
using System.IO;

namespace BrineVel.App;

internal sealed record RuntimePaths(string ReleaseRoot, string IconManifest, string PriceRoot)
{
    private const string IconManifestRelativePath = "assets/icons/runtime-icon-manifest.json";
    private const string PriceRootRelativePath = "assets/price";

    public static RuntimePaths Resolve()
    {
        return Resolve(AppContext.BaseDirectory);
    }

    internal static RuntimePaths Resolve(string appBaseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appBaseDirectory);

        // Trailing separators are trimmed because GetParent of "C:\rel\app\" gives "C:\rel\app"
        // rather than "C:\rel"; after trimming, "C:\rel\app" yields the release root "C:\rel".
        var appFullPath = Path.GetFullPath(appBaseDirectory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // GetParent returns null at a drive root, so an app placed directly in "C:\" fails here.
        var releaseRoot = Directory.GetParent(appFullPath)?.FullName
            ?? throw new RuntimeAssetException(
                "runtime_release_root_missing",
                ".",
                appFullPath,
                "无法定位客户端包根目录，请重新获取完整客户端包。");

        return new RuntimePaths(
            releaseRoot,
            Path.Combine(releaseRoot, "assets", "icons", "runtime-icon-manifest.json"),
            Path.Combine(releaseRoot, "assets", "price"));
    }

    internal string RequireIconManifest()
    {
        if (!File.Exists(IconManifest))
        {
            throw new RuntimeAssetException(
                "runtime_icon_manifest_missing",
                IconManifestRelativePath,
                IconManifest,
                $"安装包缺少 {IconManifestRelativePath}，请重新获取完整客户端包。");
        }

        // Runs only after the existence check, so a missing file reports its own code; only the
        // final path is checked, not its parent folders.
        RejectReparsePoint(IconManifest, IconManifestRelativePath);
        return IconManifest;
    }

    internal string RequirePriceRoot()
    {
        if (!Directory.Exists(PriceRoot))
        {
            throw new RuntimeAssetException(
                "runtime_price_assets_missing",
                PriceRootRelativePath,
                PriceRoot,
                $"安装包缺少 {PriceRootRelativePath}，请重新获取完整客户端包。");
        }

        RejectReparsePoint(PriceRoot, PriceRootRelativePath);
        return PriceRoot;
    }

    private static void RejectReparsePoint(string path, string relativePath)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new RuntimeAssetException(
                "runtime_asset_reparse_point_rejected",
                relativePath,
                path,
                $"安装包资源 {relativePath} 不安全，请重新获取完整客户端包。");
        }
    }
}

/// <summary>
/// Deriving from IOException lets existing IOException handlers catch it, while Code gives a stable
/// identifier apart from the localized message.
/// </summary>
internal sealed class RuntimeAssetException : IOException
{
    public RuntimeAssetException(string code, string relativePath, string expectedPath, string message)
        : base(message)
    {
        Code = code;
        RelativePath = relativePath;
        ExpectedPath = expectedPath;
    }

    internal string Code { get; }
    internal string RelativePath { get; }
    internal string ExpectedPath { get; }
}
