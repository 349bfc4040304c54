/*
 * Exception for a failed package download. It keeps the package and, optionally, the underlying
 * transport error as the inner exception, and the caller supplies the whole message.
 */
using System;
using Melmevo.AutoUpdate.Domain;

namespace Melmevo.AutoUpdate.Acquisition;

/// <summary>Thrown when the underlying transport fails to fetch a package.</summary>
public sealed class DownloadFailedException : Exception
{
    /// <summary>Initialises a new instance.</summary>
    public DownloadFailedException(Package package, string message, Exception? inner = null)
        : base(message, inner)
    {
        Package = package;
    }

    public Package Package { get; }
}
