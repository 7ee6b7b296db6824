namespace Altevio;

/// <summary>
/// The signed claim, plus optional RFC 3161 timestamp tokens.
/// </summary>
/// <param name="Algorithm">Signature algorithm.</param>
/// <param name="Domain">Authorising domain.</param>
/// <param name="Selector">Key selector name.</param>
/// <param name="PublicKey">Raw public key.</param>
/// <param name="Time">Signed timestamp.</param>
/// <param name="Digest">Digest of the delivered content.</param>
/// <param name="Signature">Raw signature.</param>
/// <param name="Source">Source address.</param>
/// <param name="TimestampTokens">RFC 3161 timestamp tokens.</param>
/// <param name="Unsigned">Non-signed comment.</param>
public sealed record Record(
    string Algorithm,
    string Domain,
    string Selector,
    byte[] PublicKey,
    long Time,
    byte[] Digest,
    byte[] Signature,
    string Source,
    IReadOnlyList<string> TimestampTokens,
    string Unsigned
);

/// <summary>Result of extracting a record from content: its format, the content and the exact
/// payload it commits to.</summary>
public sealed record Extracted(string Format, byte[] Content, byte[] Payload);

/// <summary>Result of signing: the transport artefact and, for detached signing, its sidecar.</summary>
public sealed record SignResult(string Mode, string Format, byte[] File, byte[] Sidecar);

/// <summary>A time proof obtained from an RFC 3161 timestamp authority.</summary>
public sealed record TimestampProof(long Time, string Authority, long NotAfter)
{
    /// <summary>
    /// Internal and outside the positional parameters, so code outside this assembly cannot set it,
    /// Deconstruct omits it and ToString does not print it. Record equality still compares it, so
    /// two proofs with equal Time, Authority and NotAfter differ when GenTime differs. Unless set
    /// with init, it stays default(DateTimeOffset).
    /// </summary>
    internal DateTimeOffset GenTime { get; init; }
}

/// <summary>Summary of the evidence about the sending time.</summary>
public sealed record TimeEvidence(
    string Status,
    int Tokens,
    long? TrustedTime,
    string Authority,
    long? RenewedTime,
    string RenewedAuthority,
    long? RenewBefore,
    IReadOnlyList<string> Warnings
);
