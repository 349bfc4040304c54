/*
 * Exception for a package whose computed hash differed from the expected one. It keeps the package
 * and both hash strings, which also appear in the message.
 */
using System;
using Melmevo.AutoUpdate.Domain;

namespace Melmevo.AutoUpdate.Acquisition;

public sealed class HashMismatchException : Exception
{
    public HashMismatchException(Package package, string expected, string actual)
        : base($"Hash mismatch on {package.Id}: expected {expected}, got {actual}.")
    {
        Package = package;
        Expected = expected;
        Actual = actual;
    }

    public Package Package { get; }
    public string Expected { get; }
    public string Actual { get; }
}
