using System.Collections.Generic;
using System.IO;

namespace Melmevo.AutoUpdate.Acquisition;

/// <summary>
/// Result of a successful acquisition: every requested package, downloaded to a session folder
/// and hash-and-signature-verified.
/// </summary>
public sealed record DownloadedBundle(
    IReadOnlyList<DownloadedArtifact> Artifacts,
    DirectoryInfo SessionDirectory);
