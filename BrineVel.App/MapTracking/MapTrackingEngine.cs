/*
 * Estimates where a stored reference map sits on a stream of screen frames and returns one
 * transform per frame, or none when the estimate is not trusted. Each Process call first follows
 * the previous grayscale frame to the current one, then applies any finished background
 * registration, and starts a new one at most every 800 ms. A registration result sets the pose
 * only if its snapshot can be followed forward to the current frame. The pose is dropped on frame
 * gaps, failed follows, repeated misses or 3 s without an accepted registration, and a cropped
 * region shifts every transform by its origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

namespace BrineVel.App.MapTracking;

internal sealed class MapTrackingEngine : IDisposable
{
    /// <summary>
    /// Grayscale copy of the cropped or whole reference image, used by the terrain and visibility
    /// checks.
    /// </summary>
    readonly Mat reference;
    readonly MapRegistration registration;
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// At most one background registration is in flight; its snapshot frame belongs to whoever
    /// consumes the result.
    /// </summary>
    Task<Verification>? verification;
    Mat? previous;
    double[]? pose;
    DateTimeOffset previousAt, lastVerifiedAt, nextVerification;
    int misses;
    /// <summary>
    /// When set, the next completed registration is logged but not applied to the pose.
    /// </summary>
    bool disposed, discardVerification;
    readonly Rect? region;
    readonly bool denseTerrain;

    /// <summary>
    /// Leaves a pending registration running but marks its result as discarded. The zeroed times
    /// let the next Process call start a registration at once.
    /// </summary>
    internal void ResetTracking()
    {
        pose = null;
        previous?.Dispose();
        previous = null;
        previousAt = lastVerifiedAt = nextVerification = default;
        misses = 0;
        discardVerification = verification is not null;
    }

    /// <summary>
    /// Awaiting is enough here because the task body catches every exception and returns a result.
    /// The frame is freed before ResetTracking runs, which then sees no pending task and clears the
    /// discard flag.
    /// </summary>
    internal async Task ResetForReuseAsync()
    {
        var pending = verification;
        if (pending is not null)
        {
            (await pending.ConfigureAwait(false)).Frame.Dispose();
            verification = null;
        }
        ResetTracking();
    }

    /// <summary>
    /// If building the registration throws, the grayscale reference and token source are released
    /// before rethrowing. The source image is disposed when the constructor returns.
    /// </summary>
    internal MapTrackingEngine(Mat referenceImage, CancellationToken cancellation = default, Rect? region = null, bool denseTerrain = false, bool progressivePreparation = false)
    {
        this.denseTerrain = denseTerrain;
        this.region = region;
        using var source = region is { } selected ? new Mat(referenceImage, selected) : referenceImage.Clone();
        reference = MapMotion.Gray(source);
        try { registration = new MapRegistration(source, cancellation, region is not null, progressivePreparation); }
        catch { reference.Dispose(); lifetime.Dispose(); throw; }
    }

    /// <summary>
    /// The first branch pads by 64 px and needs at least 8 placed points. Example: points spanning
    /// x 100 to 300 give 36 to 364, and each side must reach 96 px while the area stays under 35%
    /// of the view. If that test fails, the floor check below returns null.
    /// </summary>
    internal static Rect? BuildingRegion(MapCatalog catalog, MapCatalogView view)
    {
        if (view.MapId == "bks" && view.Floor == "地表" && view.Image is not null)
        {
            var panel = catalog.Views.Where(v => v.MapId == view.MapId && v.Image == view.Image && v.Width == view.Width && v.Height == view.Height).SelectMany(v => v.Points).Where(p => p.IsPlaced).ToArray();
            if (panel.Length >= 8)
            {
                var lowerX = Math.Max(0, (int)Math.Floor(panel.Min(p => p.X!.Value)) - 64);
                var lowerY = Math.Max(0, (int)Math.Floor(panel.Min(p => p.Y!.Value)) - 64);
                var upperX = Math.Min(view.Width, (int)Math.Ceiling(panel.Max(p => p.X!.Value)) + 64);
                var upperY = Math.Min(view.Height, (int)Math.Ceiling(panel.Max(p => p.Y!.Value)) + 64);
                if (upperX - lowerX >= 96 && upperY - lowerY >= 96 &&
                    (upperX - lowerX) * (double)(upperY - lowerY) < view.Width * (double)view.Height * .35)
                    return new(lowerX, lowerY, upperX - lowerX, upperY - lowerY);
            }
        }
        if (view.Floor == "地表" || view.MapId == "cxjy" || view.Image is null || view.Floor.Contains("来源楼层")) return null;
        // Strips a trailing floor token so floors of one building share a key. Example: "Tower 3F"
        // and "Tower B1" both become "Tower".
        var building = Regex.Replace(view.Floor, @"(?:^|\s)(?:B?\d+F?)$", "");
        var marks = catalog.Views.Where(v => v.MapId == view.MapId && v.Mode == view.Mode && v.Width == view.Width && v.Height == view.Height && v.Floor != "地表"
                && Regex.Replace(v.Floor, @"(?:^|\s)(?:B?\d+F?)$", "") == building)
            .SelectMany(v => v.Points).Where(p => p.IsPlaced).ToArray();
        if (marks.Length < 8) return null;
        var x = Math.Max(0, (int)Math.Floor(marks.Min(p => p.X!.Value)) - 32);
        var y = Math.Max(0, (int)Math.Floor(marks.Min(p => p.Y!.Value)) - 32);
        var right = Math.Min(view.Width, (int)Math.Ceiling(marks.Max(p => p.X!.Value)) + 32);
        var bottom = Math.Min(view.Height, (int)Math.Ceiling(marks.Max(p => p.Y!.Value)) + 32);
        return right - x >= 96 && bottom - y >= 96 && (right - x) * (double)(bottom - y) < view.Width * (double)view.Height * .35 ? new(x, y, right - x, bottom - y) : null;
    }

    /// <summary>
    /// A cropped region uses the floor variant, and the whole map uses the dense-terrain flag.
    /// </summary>
    bool TerrainAgrees(Mat current, double[] transform) => region is null
        ? MapMotion.TerrainAgrees(reference, current, transform, denseTerrain)
        : MapMotion.FloorTerrainAgrees(reference, current, transform);

    internal TrackedMap Process(Mat input, DateTimeOffset capturedAt)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        using var gray = MapMotion.Gray(input);
        var status = "等待大地图对齐";
        if (pose is not null)
        {
            // Following is abandoned when no previous frame exists, timestamps do not increase, or
            // more than 600 ms have passed since the last frame.
            if (previous is null || capturedAt <= previousAt || capturedAt - previousAt > TimeSpan.FromMilliseconds(600) ||
                !MapMotion.TryFollow(previous, gray, pose, out var next) || !TerrainAgrees(gray, next))
            {
                pose = null;
                status = "地图变化，重新对齐中";
            }
            else
            {
                pose = next;
                status = "点位跟随中";
            }
        }

        // The task is already complete, so reading its result here does not block.
        if (verification?.IsCompleted == true)
        {
            var complete = verification.GetAwaiter().GetResult();
            verification = null;
            using var accepted = complete.Frame;
            RuntimeLog.Write(RuntimeLogEvent.MapAlignment, RuntimeLogLevel.Info,
                new Dictionary<string, object>
                {
                    ["accepted"] = complete.Result.Accepted,
                    ["full_map_evidence"] = complete.Result.FullMapEvidence,
                    ["coverage"] = complete.Result.Coverage,
                    ["span_x"] = complete.Result.SpanX,
                    ["span_y"] = complete.Result.SpanY,
                    ["matching_ms"] = complete.Result.Milliseconds,
                    ["discarded_session"] = discardVerification,
                    ["matches"] = complete.Result.Matches,
                    ["inliers"] = complete.Result.Inliers,
                    ["screen_median_error"] = complete.Result.ScreenMedian,
                    ["screen_p_eighty_error"] = complete.Result.ScreenP80,
                    ["reference_consistency"] = complete.Result.ReferenceConsistency
                });
            // The locked transform describes the snapshot, so it is followed from that snapshot to
            // the current frame. This applies only when the snapshot is under 3 s old and not
            // newer than this frame.
            if (!discardVerification && complete.Result.FullMapEvidence && complete.Result.ReferenceToSource is { } locked &&
                capturedAt >= complete.CapturedAt && capturedAt - complete.CapturedAt < TimeSpan.FromSeconds(3) &&
                MapMotion.TryFollow(complete.Frame, gray, locked, out var verified) && TerrainAgrees(gray, verified))
            {
                pose = verified;
                lastVerifiedAt = capturedAt;
                misses = 0;
                status = "点位已对齐";
            }
            else if (++misses >= 2)
            {
                pose = null;
                status = "对齐证据不足，点位已隐藏";
            }
            discardVerification = false;
        }

        // Even a pose that keeps following expires 3 s after the last accepted registration.
        if (pose is not null && capturedAt - lastVerifiedAt > TimeSpan.FromSeconds(3))
        {
            pose = null;
            status = "等待重新校准";
        }

        if (verification is null && capturedAt >= nextVerification)
        {
            // The clone outlives this call because the using statement disposes gray when Process
            // returns.
            var snapshot = gray.Clone();
            var stamp = capturedAt;
            var token = lifetime.Token;
            verification = Task.Run(() =>
            {
                try
                {
                    return new Verification(snapshot, stamp, registration.Match(snapshot, token));
                }
                catch (OperationCanceledException)
                {
                    return new Verification(snapshot, stamp, new MatchResult { Reason = "cancelled" });
                }
                catch (Exception)
                {
                    // Verification failures are indeterminate, not map changes.
                    return new Verification(snapshot, stamp, new MatchResult { Reason = "verification_failed" });
                }
            });
            // Together with the single-task rule, a frame at time t schedules the next start no
            // earlier than t plus 800 ms.
            nextVerification = capturedAt + TimeSpan.FromMilliseconds(800);
        }

        previous?.Dispose();
        previous = gray.Clone();
        previousAt = capturedAt;
        // The pose is in cropped coordinates, so it is composed with a translation by the negative
        // region origin. Without a region, a copy is returned so callers cannot alter the stored
        // pose.
        var current = pose is null ? null : region is { } selected ? MapMotion.Compose(pose, [1, 0, -selected.X, 0, 1, -selected.Y]) : pose.ToArray();
        return new(current, status, capturedAt);
    }

    internal bool VisibleAt(Mat gray, double[] transform, double x, double y, Point2d? pointer = null)
    {
        // Applies the positive region offset, the opposite of the shift Process puts on its
        // output.
        if (region is { } selected) transform = MapMotion.Compose(transform, [1, 0, selected.X, 0, 1, selected.Y]);
        // Points near the frame edges are rejected. For a 1920 px width, x must lie between 153.6
        // and 1536.
        if (x < gray.Width * .08 || x > gray.Width * .8 || y < gray.Height * .08 || y > gray.Height * .92) return false;
        if (MapMotion.Correlation(reference, gray, transform, x, y, 32) >= .45) return true;
        // A weak correlation is still accepted when the pointer lies within 48 px on both axes and
        // the marker surroundings agree.
        return pointer is { } point && Math.Abs(point.X - x) <= 48 && Math.Abs(point.Y - y) <= 48 &&
            MapMotion.MarkerSurroundingsAgree(reference, gray, transform, x, y);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Cancelling lets a running Match stop early. The registration and token source are
        // released only after the task ends, because the task still uses both.
        lifetime.Cancel();
        previous?.Dispose();
        reference.Dispose();
        if (verification is not null)
            verification.ContinueWith(task =>
            {
                if (task.Status == TaskStatus.RanToCompletion) task.Result.Frame.Dispose();
                registration.Dispose();
                lifetime.Dispose();
            }, TaskScheduler.Default);
        else
        {
            registration.Dispose();
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Pairs a registration result with the grayscale snapshot it was computed from and that
    /// snapshot's capture time.
    /// </summary>
    sealed record Verification(Mat Frame, DateTimeOffset CapturedAt, MatchResult Result);
}

internal sealed record PreparedMapKey(string Path, string Digest, string ViewId, int Width, int Height, Rect? Region)
{
    /// <summary>
    /// Hashes the resolved image file with SHA-256 and compares it case-insensitively with the
    /// catalog digest, throwing on a mismatch. The region is part of the key, so cropped and
    /// whole-map preparations stay distinct.
    /// </summary>
    internal static PreparedMapKey Create(string directory, MapCatalogView view, Rect? region)
    {
        var path = MapCatalog.ResolveImagePath(directory, view.Image!);
        using var file = File.OpenRead(path);
        var digest = Convert.ToHexString(SHA256.HashData(file));
        if (!digest.Equals(view.ImageSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("地图图像校验失败，请重新安装地图资料包。");
        return new(path, digest, view.Id, view.Width, view.Height, region);
    }
}

/// <summary>
/// Transform is null whenever Process holds no trusted pose; State carries the status text of that
/// frame.
/// </summary>
internal sealed record TrackedMap(double[]? Transform, string State, DateTimeOffset CapturedAt);
