/*
 * Record of the catalogue's product entry, built by the parser; both release-notes fields may be
 * null.
 */
using System.Collections.Generic;

namespace Melmevo.AutoUpdate.Catalogue;

public sealed record SoftwareEntry(
    string Id,
    System.Version LatestVersion,
    string DownloadUrl,
    IReadOnlyList<string> PdfHelpPageIds,
    string? OnlineReleaseNotesUrl,
    string? OfflineReleaseNotesFilename);
