using System.Text.Json;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Updates;

/// <summary>What the last update check found and when the next one is due (per user).</summary>
public sealed class UpdateState
{
    /// <summary>The version on offer, or null when none is.</summary>
    public string? OfferVersion { get; set; }

    /// <summary>Whether the offered version is an important one.</summary>
    public bool Important { get; set; }

    /// <summary>When the channel is asked again (the start of time = at once).</summary>
    public DateTime NextCheckUtc { get; set; }
}

/// <summary>
/// When the update channel is asked, and the remembered answer, kept in the per-user SelvaFen
/// folder (%LOCALAPPDATA%\SelvaFen) beside the window's and the agent's own files.
/// </summary>
public static class UpdateSchedule
{
    /// <summary>How long after the window opens it first looks for an update.</summary>
    public static TimeSpan FirstCheckDelay { get; } = TimeSpan.FromSeconds(30);

    /// <summary>How long an answer stands before the channel is asked again.</summary>
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>How long after a failed check the channel is tried again.</summary>
    internal static readonly TimeSpan RetryInterval = TimeSpan.FromHours(2);

    /// <summary>
    /// Per user, so each user has their own schedule and offer.
    /// </summary>
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaFen", "update-state.json");

    /// <summary>The remembered state; a fresh one (check due at once) when there is none or it is damaged.</summary>
    public static UpdateState Read() => AtomicFile.ReadJson<UpdateState>(StatePath);

    public static void Write(UpdateState state)
    {
        try
        {
            // A failed write is swallowed; the state on disk stays as it was, or stays absent.
            AtomicFile.Write(StatePath, stream => JsonSerializer.Serialize(stream, state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without the file the next start simply asks the channel again.
        }
    }

    /// <summary>
    /// Drops the offer when the running version has reached it, when it is no version, or when the
    /// user skipped it and it is not important. True when the state changed.
    /// </summary>
    public static bool ForgetStaleOffer(UpdateState state, Version current, string? skippedVersion)
    {
        // Nothing offered means nothing changes.
        if (state.OfferVersion is null) return false;
        var offered = UpdateManifest.ParseVersion(state.OfferVersion);
        // The offer stands only if it parses, is newer than the running version, and is either
        // important or not the skipped version. Offer text that does not parse is dropped.
        if (offered is not null && offered > current
            && (state.Important || offered != UpdateManifest.ParseVersion(skippedVersion)))
            return false;
        state.OfferVersion = null;
        state.Important = false;
        return true;
    }

    /// <summary>
    /// A fresh state has NextCheckUtc at DateTime.MinValue, so it is due at once.
    /// </summary>
    public static bool IsDue(UpdateState state, DateTime nowUtc) => nowUtc >= state.NextCheckUtc;

    /// <summary>The state after a check that answered: its offer (or none), next check an interval on.</summary>
    public static UpdateState Checked(UpdateOffer? offer, DateTime nowUtc) => new()
    {
        OfferVersion = offer?.Version.ToString(),
        Important = offer?.Manifest.Important ?? false,
        NextCheckUtc = nowUtc + CheckInterval,
    };

    /// <summary>A check that failed keeps the offer it had and is tried again sooner.</summary>
    public static void Failed(UpdateState state, DateTime nowUtc) => state.NextCheckUtc = nowUtc + RetryInterval;
}
