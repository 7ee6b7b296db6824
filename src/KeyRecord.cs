/*
 * Holds a key line with its algorithm name and a byte payload.
 */
namespace Altevio
{
    internal sealed record KeyRecord(string Line, string Algorithm, byte[] Ph);
}
