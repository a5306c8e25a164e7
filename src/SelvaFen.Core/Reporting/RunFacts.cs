/*
 * Builds the ordered list of facts (label, formatted value, optional tip) shown for one run
 * summary. A simulated run gets what would be copied and deleted. A verification run gets checked,
 * intact, damaged and repair counts. Any other run gets the copy statistics. Rows for skipped,
 * recopied, mismatched, rotation or version data are added only when they have something to show,
 * and an absent source size shows as a dash.
 */
using SelvaFen.Core.Resources;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// The statistics of one run, ordered by importance, with a plain-language
/// explanation where a figure needs one — shared by the result and the detail
/// of a run.
/// </summary>
public static class RunFacts
{
    /// <summary>
    /// Simulated is tested before Verification, so a run with both flags gets the dry-run list.
    /// </summary>
    public static List<Fact> For(RunSummary run)
    {
        if (run.Simulated)
        {
            var dry = new List<Fact>
            {
                new(Texts.Stat_ToCopy, TextFormat.Count(run.FilesCopied)),
                new(Texts.Stat_DataToCopy, TextFormat.Bytes(run.BytesCopied)),
                new(Texts.Stat_ToDelete, TextFormat.Count(run.FilesDeleted)),
                new(Texts.Stat_Scanned, TextFormat.Count(run.FilesScanned)),
                new(Texts.Stat_SourceSize, run.SourceBytes is { } bytes ? TextFormat.Bytes(bytes) : "—"),
                new(Texts.Stat_Unchanged, TextFormat.Count(run.FilesUnchanged), Texts.Tip_StatUnchanged),
            };
            // Unchanged is always listed, but skipped only when nonzero, so a dry run shows six or
            // seven rows.
            if (run.FilesSkipped > 0)
                dry.Add(new Fact(Texts.Stat_Skipped, TextFormat.Count(run.FilesSkipped), Texts.Tip_StatSkipped));
            return dry;
        }

        // Verification — informs, it does not modify anything. The
        // row that matters is "Dañados": a file on the destination that hashes
        // differently from the source.
        if (run.Verification)
        {
            // The verification list reuses counters under other meanings: FilesDeleted is shown as
            // missing in the backup, and FilesCopied as repaired.
            var v = new List<Fact>
            {
                new(Texts.Stat_Checked, TextFormat.Count(run.FilesScanned), Texts.Tip_StatChecked),
                new(Texts.Stat_Intact, TextFormat.Count(run.FilesVerified)),
                new(Texts.Stat_Damaged, TextFormat.Count(run.FilesMismatch), Texts.Tip_StatDamaged),
                new(Texts.Stat_MissingInBackup, TextFormat.Count(run.FilesDeleted), Texts.Tip_StatMissingInBackup),
                new(Texts.Stat_Repaired, TextFormat.Count(run.FilesCopied), Texts.Tip_StatRepaired),
                new(Texts.Stat_NotRepaired, TextFormat.Count(run.FilesFailed), Texts.Tip_StatNotRepaired),
            };
            // Skipped by "older than": they were not compared,
            // so they must not be counted as intact — and why, in plain words.
            if (run.FilesSkipped > 0)
                v.Insert(2, new Fact(Texts.Stat_OutOfDate, TextFormat.Count(run.FilesSkipped),
                    Texts.Tip_StatOutOfDate));
            // The out-of-date row inserted at index 2 sits between Intact and Damaged; the version
            // folder row always goes last.
            if (!string.IsNullOrEmpty(run.VersionFolder))
                v.Add(new Fact(Texts.Stat_Versions, run.VersionFolder, Texts.Tip_StatVersions));
            return v;
        }

        // A missing SpeedSeconds becomes 0, which drives the speed row to a dash instead of a
        // division.
        var speedSeconds = run.SpeedSeconds ?? 0;
        var stats = new List<Fact>
        {
            new(Texts.Stat_Copied, TextFormat.Count(run.FilesCopied)),
            new(Texts.Stat_Data, TextFormat.Bytes(run.BytesCopied)),
        };
        // Speed is bytes divided by seconds, e.g. 500,000,000 bytes over 100 s gives 5,000,000
        // bytes, formatted with "/s". Under one second or with nothing copied it shows a dash. The
        // tip for the whole run is used when CopySeconds has no value.
        stats.Add(new Fact(Texts.Stat_Speed,
            speedSeconds >= 1 && run.BytesCopied > 0 ? TextFormat.Bytes((long)(run.BytesCopied / speedSeconds)) + "/s" : "—",
            !run.CopySeconds.HasValue ? Texts.Tip_StatSpeedWholeRun : Texts.Tip_StatSpeed));
        stats.Add(new Fact(Texts.Stat_Scanned, TextFormat.Count(run.FilesScanned)));
        stats.Add(new Fact(Texts.Stat_SourceSize, run.SourceBytes is { } b ? TextFormat.Bytes(b) : "—"));
        stats.Add(new Fact(Texts.Stat_Unchanged, TextFormat.Count(run.FilesUnchanged), Texts.Tip_StatUnchanged));
        stats.Add(new Fact(Texts.Stat_Deleted, TextFormat.Count(run.FilesDeleted), Texts.Tip_StatDeleted));
        stats.Add(new Fact(Texts.Stat_Verified, TextFormat.Count(run.FilesVerified)));
        stats.Add(new Fact(Texts.Stat_Failed, TextFormat.Count(run.FilesFailed), Texts.Tip_StatFailed));
        if (run.FilesSkipped > 0)
            stats.Add(new Fact(Texts.Stat_Skipped, TextFormat.Count(run.FilesSkipped), Texts.Tip_StatSkipped));
        // The recopied and mismatch rows appear only when nonzero, after the fixed rows.
        if (run.FilesRecopied > 0)
            stats.Add(new Fact(Texts.Stat_Recopied, TextFormat.Count(run.FilesRecopied)));
        if (run.FilesMismatch > 0)
            stats.Add(new Fact(Texts.Stat_Mismatch, TextFormat.Count(run.FilesMismatch)));
        // The rotation row joins the count and the formatted byte total in parentheses in one
        // value.
        if (run.RotationChecked > 0)
            stats.Add(new Fact(Texts.Stat_RotationChecked,
                TextFormat.Count(run.RotationChecked) + " (" + TextFormat.Bytes(run.RotationBytes) + ")",
                Texts.Tip_StatRotationChecked));
        if (!string.IsNullOrEmpty(run.VersionFolder))
            stats.Add(new Fact(Texts.Stat_Versions, run.VersionFolder, Texts.Tip_StatVersions));
        // The list is always newly built, so callers may change it freely.
        return stats;
    }
}
