/*
 * Models each update failure as a nested record deriving from one abstract record, and each case
 * fills the base Message and optional Inner from its own fields.
 */
using System;

namespace Melmevo.AutoUpdate.Domain;

public abstract record AutoUpdateError(string Message, Exception? Inner = null)
{
    public sealed record NoNetwork(string Detail) : AutoUpdateError(Detail);
    /// <summary>
    /// Message is taken from the inner exception, so Url appears only as a field and not in the
    /// text.
    /// </summary>
    public sealed record CatalogueUnreachable(Uri Url, Exception InnerException) : AutoUpdateError(InnerException.Message, InnerException);
    public sealed record CatalogueMalformed(string Detail, Exception InnerException) : AutoUpdateError(Detail, InnerException);
    public sealed record DownloadFailed(Package Package, Exception InnerException) : AutoUpdateError(InnerException.Message, InnerException);
    /// <summary>
    /// The message is built from the package's Id and Version, and Inner stays null.
    /// </summary>
    public sealed record HashMismatch(Package Package, string Expected, string Actual) : AutoUpdateError($"Hash mismatch on {Package.Id} ({Package.Version}): expected {Expected}, got {Actual}");
    public sealed record SignatureRejected(Package Package, string Detail) : AutoUpdateError($"Signature verification rejected {Package.Id} ({Package.Version}): {Detail}");
    public sealed record InstallFailed(Package Package, Exception InnerException) : AutoUpdateError(InnerException.Message, InnerException);
    /// <summary>
    /// This case has no fields and no Inner exception.
    /// </summary>
    public sealed record Cancelled() : AutoUpdateError("Update cancelled.");
}
