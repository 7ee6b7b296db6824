namespace Altevio;

/// <summary>Describes how to carry an ALTEVIO payload inside a digital file.</summary>
internal sealed class Binding
{
    /// <summary>Registered binding name.</summary>
    public required string Name { get; init; }

    /// <summary>Returns true if the content parses as this binding.</summary>
    public required Func<byte[], bool> Detect { get; init; }

    /// <summary>Splits content into file content and the extracted payload.</summary>
    public required Func<byte[], (byte[] content, byte[] payload)> Split { get; init; }

    /// <summary>Inserts a payload into file content.</summary>
    public required Func<byte[], byte[], byte[]> Insert { get; init; }

    /// <summary>Leading bytes used for coarse detection.</summary>
    public required byte[] Hint { get; init; }
}
