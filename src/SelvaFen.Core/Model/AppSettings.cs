using System.Text.Json.Serialization;

namespace SelvaFen.Core.Model;

/// <summary>The program-wide settings (settings.json in the data folder).</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Never null after construction. A blank EmailSettings has CanSend false, because Host, From
    /// and To are empty.
    /// </summary>
    public EmailSettings Email { get; set; } = new();

    /// <summary>The interface language ("" = Windows' own).</summary>
    public string Language { get; set; } = "";

    public AppTheme Theme { get; set; }
    public AppAccent Accent { get; set; }

    public bool CheckForUpdates { get; set; } = true;

    /// <summary>A version the user chose not to install.</summary>
    public string SkippedUpdateVersion { get; set; } = "";

    /// <summary>Copy an encrypted export of the configuration to every destination on each
    /// run, with the history when <see cref="SaveConfigWithHistory"/> is on.</summary>
    public bool SaveConfigToDestinations { get; set; }
    public bool SaveConfigWithHistory { get; set; }

    /// <summary>The protected password of that copy ("" = none).</summary>
    public string ConfigCopyProtectedPassword { get; set; } = "";

    /// <summary>Days of run history to keep (0 = all).</summary>
    public int HistoryDays { get; set; }

    /// <summary>The start time before which runs are pruned from the history, or null to keep
    /// them all.</summary>
    public DateTime? HistoryLimitUtc(DateTime nowUtc)
        => HistoryDays > 0 ? nowUtc.AddDays(-HistoryDays) : null;
}

/// <summary>The mail server, the addresses and the digests.</summary>
public sealed class EmailSettings
{
    /// <summary>
    /// Enabled alone sends nothing, since CanSend also needs IsConfigured.
    /// </summary>
    public bool Enabled { get; set; }
    public string Host { get; set; } = "";
    /// <summary>
    /// 587 by default. IsConfigured only requires a port above 0.
    /// </summary>
    public int Port { get; set; } = 587;
    public SmtpSecurity Security { get; set; }
    public string UserName { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";
    public string From { get; set; } = "";
    public string FromName { get; set; } = "";

    /// <summary>The recipients, separated by , or ;.</summary>
    public string To { get; set; } = "";

    /// <summary>The subject template ("" = automatic).</summary>
    public string Subject { get; set; } = "";

    public bool DailyDigest { get; set; }
    /// <summary>
    /// Both digests default to 08:00, and the weekly one to Monday.
    /// </summary>
    public TimeOnly DailyDigestTime { get; set; } = new(8, 0);
    public bool WeeklyDigest { get; set; }
    public DayOfWeek WeeklyDigestDay { get; set; } = DayOfWeek.Monday;
    public TimeOnly WeeklyDigestTime { get; set; } = new(8, 0);

    /// <summary>The server and the addresses are filled in.</summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host) && Port > 0
                                && !string.IsNullOrWhiteSpace(From) && !string.IsNullOrWhiteSpace(To);

    /// <summary>
    /// Not stored. It is worked out from Enabled and IsConfigured on each read.
    /// </summary>
    [JsonIgnore]
    public bool CanSend => Enabled && IsConfigured;
}
