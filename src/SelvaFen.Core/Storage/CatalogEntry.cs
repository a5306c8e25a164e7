namespace SelvaFen.Core.Storage;

/// <summary>
/// Catalogue entry: file size, last write time (UTC) and optional content hash.
/// </summary>
public sealed record CatalogEntry(long Size, DateTime LastWriteUtc, string? Hash);
