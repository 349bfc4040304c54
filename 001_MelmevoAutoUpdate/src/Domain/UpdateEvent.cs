/*
 * Immutable progress events, each nested record deriving from the abstract UpdateEvent so one
 * listener can switch on the concrete case and read its package, plan, file, error or outcome.
 */
using System.IO;

namespace Melmevo.AutoUpdate.Domain
{
    public abstract record UpdateEvent
    {
        public sealed record CheckStarted(ProductDefinition Product) : UpdateEvent;
        public sealed record CheckCompleted(UpdatePlan Plan) : UpdateEvent;
        public sealed record DownloadStarted(Package Package) : UpdateEvent;
        /// <summary>
        /// Total is nullable, so a percentage cannot always be computed.
        /// </summary>
        public sealed record DownloadProgress(Package Package, long Bytes, long? Total) : UpdateEvent;
        public sealed record DownloadCompleted(Package Package, FileInfo File) : UpdateEvent;
        public sealed record SignatureVerified(Package Package) : UpdateEvent;
        public sealed record InstallStarted(Package Package) : UpdateEvent;
        public sealed record PackageInstalled(Package Package) : UpdateEvent;
        /// <summary>
        /// Package is nullable, so a failure need not belong to one package.
        /// </summary>
        public sealed record Failed(Package? Package, AutoUpdateError Error) : UpdateEvent;
        public sealed record Completed(InstallOutcome Outcome) : UpdateEvent;
    }
}
