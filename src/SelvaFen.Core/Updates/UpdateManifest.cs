namespace SelvaFen.Core.Updates;

/// <summary>
/// The release manifest the update channel serves (JSON): the newest version, its date, whether
/// it is important, its notes per language, where its installer is and the installer's SHA-256.
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>The language whose notes stand in for a language the release has none in.</summary>
    private const string FallbackLanguage = "en";

    public string Version { get; set; } = "";

    /// <summary>The release date, as invariant text ("2026-03-01").</summary>
    public string Date { get; set; } = "";

    /// <summary>An important release is offered even when the user skipped its version.</summary>
    public bool Important { get; set; }

    /// <summary>The release notes, by two-letter language.</summary>
    public Dictionary<string, string> Notes { get; set; } = [];

    /// <summary>The installer's address (https, or http on this machine).</summary>
    public string Url { get; set; } = "";

    /// <summary>The installer's SHA-256, in hex.</summary>
    public string Sha256 { get; set; } = "";

    /// <summary>The notes in <paramref name="twoLetterLanguage"/>, else in <see cref="FallbackLanguage"/>,
    /// else in whichever language the release has.</summary>
    public string NotesFor(string twoLetterLanguage)
    {
        // Exact language first, then "en". Keys are compared ignoring case, since the deserialised
        // dictionary's own lookup is case-sensitive.
        foreach (var language in new[] { twoLetterLanguage, FallbackLanguage })
            foreach (var (key, text) in Notes)
                if (string.Equals(key, language, StringComparison.OrdinalIgnoreCase)) return text;
        // With no notes at all the result is ""; otherwise the first entry in the dictionary's
        // order is used.
        return Notes.Values.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// A version from text, or null. Build 0 and revision 0 count as given, so "1.2", "1.2.0" and
    /// the assembly's 1.2.0.0 are one version (all read 1.2.0) and compare equal.
    /// </summary>
    public static Version? ParseVersion(string? text)
        => System.Version.TryParse(text?.Trim(), out var version) ? Normalize(version) : null;

    internal static Version Normalize(Version version) => version.Revision > 0
        ? new Version(version.Major, version.Minor, Math.Max(version.Build, 0), version.Revision)
        : new Version(version.Major, version.Minor, Math.Max(version.Build, 0));

    /// <summary>The address as an https URI, or an http one on this machine, where no one on the network can
    /// change what it serves; anything else throws <see cref="UpdateProblem.BadUrl"/>.</summary>
    internal static Uri HttpUri(string? address)
        => Uri.TryCreate(address, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            ? uri
            : throw new UpdateException(UpdateProblem.BadUrl, $"Not an https address: {address}");
}

/// <summary>A release newer than the running one, offered to the user.</summary>
public sealed record UpdateOffer(Version Version, UpdateManifest Manifest);
