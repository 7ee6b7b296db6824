/*
 * Pairs an immutable list of Txt strings with a single State string.
 */
namespace Altevio;

public sealed record Answer(IReadOnlyList<string> Txt, string State);
