namespace SelvaFen.Core.Restore;

/// <summary>
/// Un momento al que se puede volver atrás. <c>VersionFolder</c> nombra el momento
/// ya cambiado; <c>null</c> indica el último, que está igual en origen y destino.
/// </summary>
public sealed record RestorePoint(string? VersionFolder, DateTime? StampLocal)
{
    /// <summary>Estado actual: la copia que se conserva igual entre ciclos.</summary>
    public static readonly RestorePoint Latest = new(null, null);

    /// <summary>
    /// Only the version folder decides this, so a point with a stamp but no folder still counts as
    /// the latest.
    /// </summary>
    public bool IsLatest => VersionFolder is null;
}

/// <summary>Un elemento interno del disco de copia.</summary>
public sealed record BackupEntry(
    string Name,
    string RelativePath,
    bool IsDirectory,
    long Length,
    DateTime LastWriteUtc,
    DateTime CreationUtc,
    string PhysicalPath,
    string? VersionFolder);

/// <summary>Una versión previa de un archivo reemplazado en cierto momento.</summary>
public sealed record FileVersion(
    RestorePoint? ReplacedAt,
    string PhysicalPath,
    long Length,
    DateTime LastWriteUtc,
    DateTime CreationUtc);
