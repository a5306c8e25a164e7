using System;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Running
{
    /// <summary>
    /// Everything the UI needs to paint the run panel. Readers take a <see cref="Copy"/> so the
    /// values they see do not change under them.
    /// </summary>
    public sealed class RunSnapshot
    {
        /// <summary>
        /// Every property is a value type, a nullable value type or an immutable string, so the
        /// shallow Copy shares nothing a reader could see change.
        /// </summary>
        public Guid TaskId { get; set; }
        public string TaskName { get; set; } = "";
        public RunKind Kind { get; set; }
        public DateTime StartedUtc { get; set; }
        public BackupPhase Phase { get; set; }

        public int Target { get; set; }
        /// <summary>
        /// Defaults to 1, so a snapshot that never sets it still counts one target.
        /// </summary>
        public int TargetCount { get; set; } = 1;

        public long FilesDone { get; set; }
        public long FilesTotal { get; set; }
        public long BytesDone { get; set; }
        public long BytesTotal { get; set; }
        public string? CurrentFile { get; set; }
        public string? Destination { get; set; }

        /// <summary>
        /// Null means the value is unset, which is distinct from zero.
        /// </summary>
        public long? TaskFiles { get; set; }
        public long? TaskBytes { get; set; }
        public DateTime? CopyStartedUtc { get; set; }
        public bool Emailing { get; set; }
        public TaskActionKind? PowerAction { get; set; }
        public bool CancelRequested { get; set; }

        /// <summary>
        /// A shallow copy of every field.
        /// </summary>
        public RunSnapshot Copy() => (RunSnapshot)MemberwiseClone();
    }

    /// <summary>
    /// The status line's state: the run in flight, if any.
    /// </summary>
    public sealed class RunnerStatus
    {
        /// <summary>
        /// Null when no run is in flight.
        /// </summary>
        public RunSnapshot? Current { get; set; }
        public long Finished { get; set; }
    }
}
