/*
 * Immutable outcome records: per-item results, an offline validity verdict, and a report bundling
 * results with two lookup counts.
 */
using System.Collections.Generic;

namespace Altevio;

/// <summary>
/// Only Status and Reason are required; the rest default to null.
/// </summary>
public sealed record Result(string Status, string Reason, string? Domain = null, string? Selector = null, string? Algorithm = null, long? Time = null, TimeEvidence? TimeEvidence = null);
public sealed record OfflineResult(string? Domain, string? Selector, long? Time, string? Algorithm, bool Valid, string Reason);
public sealed record Report(string Binding, IReadOnlyList<Result> Records, int KeyLookups, int HttpsLookups);
