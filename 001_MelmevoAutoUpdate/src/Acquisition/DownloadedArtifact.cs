using System.IO;
using Melmevo.AutoUpdate.Domain;

namespace Melmevo.AutoUpdate.Acquisition;

/// <summary>One package, persisted to a session folder and signature-verified.</summary>
public sealed record DownloadedArtifact(Package Package, FileInfo File);
