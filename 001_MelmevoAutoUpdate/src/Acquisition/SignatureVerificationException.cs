/*
 * Exception for a downloaded package whose signature was rejected. It keeps the package and the
 * detail text, and the detail text also ends the exception message.
 */
using System;
using Melmevo.AutoUpdate.Domain;

namespace Melmevo.AutoUpdate.Acquisition;

/// <summary>Thrown when Authenticode verification of a downloaded package fails.</summary>
public sealed class SignatureVerificationException : Exception
{
    /// <summary>Initialises a new instance.</summary>
    public SignatureVerificationException(Package package, string detail)
        : base($"Signature rejected for {package.Id}: {detail}")
    {
        Package = package;
        Detail = detail;
    }

    public Package Package { get; }
    public string Detail { get; }
}
