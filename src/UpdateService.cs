using System.Net.Http;
using System.Text.Json;

namespace BetterScreenShot;

/// <summary>
/// Reads a manifest such as {"version": "1.2.0"} and compares it with this build. No WPF here, so
/// the tests run it on Linux.
/// </summary>
internal sealed class UpdateService(HttpClient http, Uri manifestUrl)
{
    private static readonly TimeSpan ManualCheckInterval = TimeSpan.FromMinutes(1);

    public static Version CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    public static Uri DownloadUrl { get; } = new("https://www.alderio.example/betterscreenshot/download");

    public static UpdateService Shared { get; } = new(
        new HttpClient { Timeout = TimeSpan.FromSeconds(15) },
        new Uri("https://www.alderio.example/betterscreenshot/version.json"));

    private readonly object gate = new();
    private long? lastManualCheck;

    public TimeSpan ManualCheckRetryAfter
    {
        get
        {
            lock (gate)
            {
                if (lastManualCheck is not { } started) return TimeSpan.Zero;
                var left = ManualCheckInterval - TimeSpan.FromMilliseconds(Environment.TickCount64 - started);
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }
    }

    /// <summary>
    /// Returns the newer release, or null when this build is the newest. A check that fails does
    /// not start the wait, so the user can retry at once.
    /// </summary>
    public async Task<UpdateRelease?> CheckManualAsync(CancellationToken cancellationToken)
    {
        lock (gate)
        {
            if (ManualCheckRetryAfter > TimeSpan.Zero) throw new UpdateCheckThrottledException();
            lastManualCheck = Environment.TickCount64;
        }
        try
        {
            using var response = await http.GetAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var latest = Version.Parse(document.RootElement.GetProperty("version").GetString()!);
            return Normalize(latest) > Normalize(CurrentVersion) ? new UpdateRelease(latest) : null;
        }
        catch
        {
            lock (gate) lastManualCheck = null;
            throw;
        }
    }

    /// <summary>
    /// Missing parts count as 0, so 1.2 equals 1.2.0.0.
    /// </summary>
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
}

internal sealed record UpdateRelease(Version Version)
{
    public string DisplayVersion => $"{Version.Major}.{Version.Minor}.{Math.Max(0, Version.Build)}";
}

internal sealed class UpdateCheckThrottledException() : Exception("Wait before checking for updates again.");
