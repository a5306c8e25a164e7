/*
 * Keeps small agent state in a SelvaFen folder under the user's local application data: the id of
 * the last seen run, the UTC time of the last overdue notice, and an error log that grows with
 * each entry. Readers return null when a file is missing, unreadable or unparsable. Writers create
 * the folder first and swallow I/O and access errors, so a failed write is simply lost.
 */
using System.Globalization;

namespace SelvaFen.Agent;

internal static class AgentFiles
{
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaFen");
    private static readonly string SeenFile = Path.Combine(Folder, "agent-seen.txt");
    private static readonly string OverdueFile = Path.Combine(Folder, "agent-overdue.txt");

    public static long? ReadSeenRun()
    {
        try
        {
            // NumberStyles.Integer allows surrounding white space, so text such as "42" followed
            // by a newline still reads as 42.
            return long.TryParse(File.ReadAllText(SeenFile), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void WriteSeenRun(long id)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(SeenFile, id.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public static DateTime? ReadOverdueNoticeUtc()
    {
        try
        {
            // RoundtripKind keeps the UTC kind of text written by WriteOverdueNoticeUtc, for
            // example a value ending in Z. ToUniversalTime then converts only values parsed as
            // local or unspecified.
            return DateTime.TryParse(File.ReadAllText(OverdueFile), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
                ? value.ToUniversalTime() : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void WriteOverdueNoticeUtc(DateTime atUtc)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(OverdueFile, atUtc.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public static void LogError(Exception error)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Entries use local time, and a blank line separates one entry from the next.
            File.AppendAllText(Path.Combine(Folder, "agent-errors.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception logError) when (logError is IOException or UnauthorizedAccessException) { }
    }
}
