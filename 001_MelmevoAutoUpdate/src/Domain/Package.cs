using System;
using System.Collections.Generic;

namespace Melmevo.AutoUpdate.Domain;

/// <summary>
/// One step of an update plan. Carries enough information for a handler to download,
/// verify and install without re-consulting the catalogue.
/// </summary>
/// <param name="Id">Package identifier as published.</param>
/// <param name="Kind">Resolved package category.</param>
/// <param name="Version">Version to install.</param>
/// <param name="ArtifactUri">Absolute URI of the artifact to download.</param>
/// <param name="Sha256">Optional content digest provided by the catalogue. Null when the publisher did not provide one.</param>
/// <param name="Metadata">Free-form metadata.</param>
public sealed record Package(
    string Id,
    PackageKind Kind,
    Version Version,
    Uri ArtifactUri,
    string? Sha256,
    IReadOnlyDictionary<string, string> Metadata);
