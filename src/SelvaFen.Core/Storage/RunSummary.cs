namespace SelvaFen.Core.Storage;

using SelvaFen.Core.Model;

/// <summary>
/// Resumo de uma execução. Campos estendidos (SourceBytes, TargetCount, Simulated, e métricas de verificação)
/// são opcionais e podem ser nulos/ausentes em bancos antigos.
/// </summary>
/// <param name="SourceBytes">Bytes totais da origem (para cálculo de %). Pode ser null em execuções antigas.</param>
/// <param name="TargetCount">Quantidade de destinos habilitados no momento da execução.</param>
/// <param name="Simulated">True se a execução foi simulação (FilesCopied reflete apenas "seria copiado").</param>
/// <param name="Verification">True se a execução foi uma verificação.</param>
/// <param name="CopySeconds">Duração da fase de cópia. Opcional em execuções antigas.</param>
/// <param name="TargetsFilesCopied">Arquivos copiados somados entre todos os destinos. Pode ser null em execuções antigas.</param>
/// <param name="TargetsBytesCopied">Bytes copiados somados entre todos os destinos. Pode ser null em execuções antigas.</param>
/// <param name="TargetsErrors">Erros somados entre todos os destinos. Pode ser null em execuções antigas.</param>
public sealed record RunSummary(
    long Id,
    Guid TaskId,
    string TaskName,
    string BackupType,
    DateTime StartedUtc,
    DateTime? FinishedUtc,
    RunStatus Status,
    string? VersionFolder,
    long FilesScanned,
    long FilesCopied,
    long FilesUnchanged,
    long FilesSkipped,
    long FilesFailed,
    long FilesDeleted,
    long FilesVerified,
    long FilesRecopied,
    long FilesMismatch,
    long BytesCopied,
    long? SourceBytes = null,
    int TargetCount = 0,
    bool Simulated = false,
    bool Verification = false,
    long RotationChecked = 0,
    long RotationBytes = 0,
    double? CopySeconds = null,
    long? TargetsFilesCopied = null,
    long? TargetsBytesCopied = null,
    long? TargetsErrors = null)
{
    /// <summary>Total agregado de FilesCopied entre todos os destinos; cai pro legacy <c>FilesCopied</c> se o agregado não existe.</summary>
    public long TotalFilesCopied => TargetsFilesCopied ?? FilesCopied;

    /// <summary>Total agregado de BytesCopied entre todos os destinos; cai pro legacy <c>BytesCopied</c> se o agregado não existe.</summary>
    public long TotalBytesCopied => TargetsBytesCopied ?? BytesCopied;

    /// <summary>Erros totais (TargetsErrors se presente; senão FilesFailed + FilesMismatch como fallback).</summary>
    public long TotalErrors => TargetsErrors ?? (FilesFailed + FilesMismatch);

    /// <summary>Se é uma execução de backup real (não simulação nem verificação).</summary>
    public bool IsBackup => !Simulated && !Verification;

    /// <summary>
    /// Null while the run has no end time. SpeedSeconds prefers CopySeconds over this. Example: a
    /// run from 10:00:00 to 10:05:00 whose copy phase took 120 s gives SpeedSeconds 120, not 300.
    /// </summary>
    public TimeSpan? Duration => FinishedUtc is { } f ? f - StartedUtc : null;

    /// <summary>Segundos da fase de cópia se disponível; senão da duração total. Usado pra média de velocidade.</summary>
    public double? SpeedSeconds => CopySeconds ?? (Duration?.TotalSeconds);

    /// <summary>Mais de um destino.</summary>
    public bool HasSeveralTargets => TargetCount > 1;
}
