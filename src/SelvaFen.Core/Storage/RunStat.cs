using System;
using System.Collections.Generic;
using System.Linq;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Storage;

/// <summary>
/// Por-destino de un run multi-destino. Se persiste en run_targets; null si
/// el run fue de un solo destino (entonces los contadores viven en runs).
/// </summary>
public sealed record TargetStat(int Target, string Destination,
    long FilesCopied, long FilesDeleted, long FilesFailed, long BytesCopied,
    double? CopySeconds);

/// <summary>
/// Un run de backup, tal como queda persistido en la BD y se muestra en la UI.
/// Es una proyección plana (no el agregado PlanResult) con solo lo que interesa
/// mostrar: cuándo, cuánto, a qué velocidad y si terminó bien.
/// </summary>
public sealed record RunStat(
    long RunId,
    Guid TaskId,
    string TaskName,
    DateTime StartedUtc,
    DateTime? FinishedUtc,
    RunStatus Status,
    long FilesCopied,
    long FilesDeleted,
    long FilesFailed,
    long BytesCopied,
    long? SourceFiles,
    long? SourceBytes,
    /// <summary>
    /// Segundos de COPIA (no de todo el run). A diferencia de StartedUtc..
    /// FinishedUtc que incluye el escaneo, el cómputo de fingerprints y el
    /// post-proceso; este valor sólo mide el transfer del contenido.
    /// </summary>
    double? CopySeconds = null,
    /// <summary>
    /// Por-destino en run multi-destino. null/ vacío en runs de un solo destino,
    /// donde <see cref="Destinations"/> sintetiza un único destino a partir de
    /// los agregados.
    /// </summary>
    IReadOnlyList<TargetStat>? Targets = null)
{
    /// <summary>
    /// Null while the run has no end time. The span runs from start to finish, so it includes
    /// scanning and post-processing as well as copying.
    /// </summary>
    public TimeSpan? Duration => FinishedUtc is { } f ? f - StartedUtc : null;

    /// <summary>
    /// Segundos de la copia si se midieron; si no, cae a la duración total
    /// del run como aproximación.
    /// </summary>
    public double? SpeedSeconds => CopySeconds ?? Duration?.TotalSeconds;

    /// <summary>Destinos del run: los reales si es multi-destino; sintético con
    /// los agregados si es uno solo (así la UI no necesita distinguir).</summary>
    public IReadOnlyList<TargetStat> Destinations =>
        Targets is { Count: > 0 } ? Targets
            : new[] { new TargetStat(0, "", FilesCopied, FilesDeleted, FilesFailed,
                BytesCopied, CopySeconds) };

    /// <summary>Totales del run sumando todos los destinos (para el total agregado
    /// y la barra de run en multi-destino).</summary>
    public long TotalBytesCopied => Destinations.Sum(t => t.BytesCopied);
    /// <summary>
    /// In a single-destination run these equal the run's own counters, since Destinations then
    /// holds one entry built from them.
    /// </summary>
    public long TotalFilesCopied => Destinations.Sum(t => t.FilesCopied);
    public long TotalFilesDeleted => Destinations.Sum(t => t.FilesDeleted);

    /// <summary>
    /// Bytes copiados y segundos de copia, sumados sobre los destinos que
    /// copiaron algo. Si el run no copió nada o no se midieron los segundos,
    /// no hay velocidad que dar.
    /// </summary>
    public (long Bytes, double Seconds)? Throughput
    {
        get
        {
            // A destination enters only with bytes and a measured copy time. A null CopySeconds
            // compares as false, so unmeasured destinations are left out. Example: 2 GB in 20 s
            // plus 1 GB in 10 s gives (3 GB, 30 s), an average of 100 MB/s.
            var copying = Destinations.Where(t => t.BytesCopied > 0 && t.CopySeconds > 0).ToList();
            // Only when no destination qualifies does it fall back to the run's own aggregate
            // below.
            if (copying.Count > 0)
                return (copying.Sum(t => t.BytesCopied), copying.Sum(t => t.CopySeconds!.Value));
            // run de destino único sin por-destino: usar el agregado
            if (BytesCopied <= 0 || SpeedSeconds is not { } s) return null;
            // Here the seconds may be the whole run's duration, through SpeedSeconds, so the speed
            // can come out lower than the transfer's.
            return (BytesCopied, s);
        }
    }

    /// <summary>
    /// A run that ended with warnings still counts as completed. Every other status does not.
    /// </summary>
    public bool Completed => Status is RunStatus.Success or RunStatus.Warning;
}
