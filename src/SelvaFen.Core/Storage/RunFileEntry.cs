using System.Text.Json;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Storage;

/// <summary>One row of a run's <c>payload.json</c>. The action is serialized as its <see cref="FileActionExtensions.ToWire"/> name (<c>upload</c>,
/// <c>verify-upload</c>, …) so manifests hand-exchanged still parse cleanly. <see cref="Size"/>, <see cref="Hash"/> and
/// <see cref="Verified"/> are optional on the wire.</summary>
public sealed record RunFileEntry(
    FileAction Action,
    string RelativePath,
    long Size,
    string Hash,
    bool Verified,
    // Target drive the file lands on (0–6 = H–N, the "_set" index). Optional on the wire — absent (Python manifests, the
    // older run log) → 0, i.e. "no change" for both existing jobs and old payloads. Only meaningful for drive-targeted job uploads.
    int Target = 0);
