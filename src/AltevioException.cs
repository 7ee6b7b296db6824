namespace Altevio;

// Base for every error this library raises.

public class AltevioException : Exception
{
    public AltevioException(string message) : base(message) { }
    public AltevioException(string message, Exception inner) : base(message, inner) { }
}

// The sidecar, an embedded container, or a signature record is malformed.
public class AltevioFormatException : AltevioException
{
    /// <summary>
    /// Folder treats this type and its subclasses as "no usable records", so a malformed sidecar is
    /// replaced rather than aborting the run.
    /// </summary>
    public AltevioFormatException(string message) : base(message) { }
    public AltevioFormatException(string message, Exception inner) : base(message, inner) { }
}

// Well-formed input this implementation does not support.
public class AltevioUnsupportedException : AltevioException
{
    public AltevioUnsupportedException(string message) : base(message) { }
    public AltevioUnsupportedException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Being unsupported rather than malformed, this is also swallowed where unsupported errors are.
/// </summary>
public sealed class AltevioUnsupportedVersionException : AltevioUnsupportedException
{
    public AltevioUnsupportedVersionException(string message) : base(message) { }
}

public sealed class AltevioUnsupportedAlgorithmException : AltevioUnsupportedException
{
    public string Algorithm { get; }
    /// <summary>
    /// Carries the unrecognized identifier so a caller can report it without parsing the message.
    /// </summary>
    public AltevioUnsupportedAlgorithmException(string message, string algorithm) : base(message) => Algorithm = algorithm;
}

// The library is missing a runtime capability or an argument was refused, as
// distinct from a file or discovery failure, so a caller can tell "this
// machine cannot" from "this input is bad".
public sealed class AltevioPlatformException : AltevioException
{
    /// <summary>
    /// Not a format error, so the filters that empty a file's records let it propagate and stop the
    /// run.
    /// </summary>
    public AltevioPlatformException(string message) : base(message) { }
}

// --- Embedding and discovery ---

// Base for failures while embedding or extracting a signature record inside a
// file's own format, or an otherwise unusable file.
public class AltevioEmbedException : AltevioFormatException
{
    /// <summary>
    /// Derives from the format error, so a catch of AltevioFormatException also catches embedding
    /// failures.
    /// </summary>
    public AltevioEmbedException(string message) : base(message) { }
    public AltevioEmbedException(string message, Exception inner) : base(message, inner) { }
}

// Embedding would require re-encoding the file's pixel or sample data or
// altering an existing signature's bytes.
public sealed class AltevioUnsupportedProfileException : AltevioEmbedException
{
    /// <summary>
    /// A null inner is passed through; Exception accepts it.
    /// </summary>
    public AltevioUnsupportedProfileException(string message, Exception? inner = null) : base(message, inner) { }
}

// A format embedding targets without a confirmed host for this container.
public sealed class AltevioUnsupportedContainerException : AltevioFormatException
{
    /// <summary>
    /// Derives from the format error directly, not from AltevioEmbedException, so a catch of the embed
    /// type alone misses it.
    /// </summary>
    public AltevioUnsupportedContainerException(string message, Exception? inner = null) : base(message, inner) { }
}

// URI, path, or fetch failure for one entry: not a key, wrong selector, or
// digest mismatch. Verification continues with other entries.
public class AltevioDiscoveryException : AltevioException
{
    public AltevioDiscoveryException(string message) : base(message) { }
    public AltevioDiscoveryException(string message, Exception inner) : base(message, inner) { }
}

// An append-only evidence log is structurally invalid: a hash link breaks, a
// checkpoint disagrees with the transaction it covers, or an inclusion or
// consistency proof does not check out. The input is bad, not unavailable.
public sealed class AltevioEvidenceException : AltevioException
{
    public AltevioEvidenceException(string message) : base(message) { }
    public AltevioEvidenceException(string message, Exception inner) : base(message, inner) { }
}
