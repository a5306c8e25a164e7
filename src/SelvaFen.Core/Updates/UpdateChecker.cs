using System.Text.Json;

namespace SelvaFen.Core.Updates;

/// <summary>
/// Asks the update channel for its release manifest. The channel is the manifest's address in
/// <see cref="ChannelVariable"/>; a copy without it has no update channel.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>The environment variable holding the manifest's address.</summary>
    private const string ChannelVariable = "SELVAFEN_UPDATES";

    /// <summary>
    /// Shared with UpdateDownloader; the 30 s timeout applies to every request made through it.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _manifestAddress;

    private UpdateChecker(string manifestAddress) => _manifestAddress = manifestAddress;

    /// <summary>The running version. The four parts ship in one installer with one version, so
    /// Core's own is theirs.</summary>
    public static Version CurrentVersion { get; } =
        UpdateManifest.Normalize(typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>The checker of this copy's update channel, or null when it has none.</summary>
    public static UpdateChecker? Official()
    {
        var address = Environment.GetEnvironmentVariable(ChannelVariable);
        // A blank or whitespace-only value means no channel; surrounding spaces are trimmed off.
        return string.IsNullOrWhiteSpace(address) ? null : new UpdateChecker(address.Trim());
    }

    /// <summary>
    /// Fetches and checks the manifest. The offer, or null when the running version is as new, or
    /// when the newest is <paramref name="skippedVersion"/> and not important.
    /// </summary>
    public async Task<UpdateOffer?> CheckAsync(string? skippedVersion, CancellationToken ct = default)
    {
        // Throws BadUrl before any request when the address is not https or loopback http.
        var address = UpdateManifest.HttpUri(_manifestAddress);
        string json;
        try
        {
            json = await Http.GetStringAsync(address, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new UpdateException(UpdateProblem.Network, $"The update channel did not answer: {ex.Message}", ex);
        }

        UpdateManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
        }
        catch (JsonException ex)
        {
            throw new UpdateException(UpdateProblem.Invalid, $"The release manifest does not parse: {ex.Message}", ex);
        }

        var version = UpdateManifest.ParseVersion(manifest?.Version);
        // The SHA-256 must be exactly 64 hex characters, in either case. Notes given as JSON null
        // are rejected.
        if (manifest is null || version is null || manifest.Notes is null || !IsSha256(manifest.Sha256))
            throw new UpdateException(UpdateProblem.Invalid, "The release manifest lacks a version or a SHA-256.");
        // Checks the installer address now, so a bad one fails the check instead of the later
        // download. The returned URI is not needed.
        UpdateManifest.HttpUri(manifest.Url);

        // An equal version is no update.
        if (version <= CurrentVersion) return null;
        // Both sides are normalised, so a skipped "1.2" matches an offered 1.2.0.
        if (!manifest.Important && UpdateManifest.ParseVersion(skippedVersion) == version) return null;
        return new UpdateOffer(version, manifest);
    }

    private static bool IsSha256(string? text) => text is { Length: 64 } && text.All(char.IsAsciiHexDigit);
}
