namespace Melmevo.AutoUpdate.Acquisition;

/// <summary>Outcome of a single Authenticode check.</summary>
public sealed record AuthenticodeVerificationResult(
    bool IsValid,
    string? SignerSubject,
    string? SignerCommonName,
    string? FailureReason);
