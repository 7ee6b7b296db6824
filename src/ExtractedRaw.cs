/*
 * Holds a binding name with its separated file content and payload.
 */
namespace Altevio;

internal sealed record ExtractedRaw(string Binding, byte[] Content, byte[] Payload);
