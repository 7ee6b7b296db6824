/*
 * Exception types for malformed text, and records holding an object's brace positions and its
 * members' key and value bounds.
 */
namespace Altevio;

internal class TextFormatError : Exception
{
    public TextFormatError(string message) : base(message) { }
}

/// <summary>
/// Catchable as TextFormatError, with the offending key kept in Key.
/// </summary>
internal sealed class TextDuplicateKeyError(string message, string key) : TextFormatError(message)
{
    public string Key { get; } = key;
}

internal sealed record JsonMember(string Key, int KeyStart, int ValStart, int ValEnd);

internal sealed record JsonObjectLayout(int OpenBrace, int CloseBrace, List<JsonMember> Members);
