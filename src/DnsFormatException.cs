namespace Altevio;

/// <summary>
/// Derives from Exception directly, not from any Altevio exception type.
/// </summary>
internal sealed class DnsFormatException(string message) : Exception(message);
