/*
 * Builds one anchored regular expression for absolute URIs from RFC 3986 grammar pieces and
 * exposes it through IsUri. The pieces are concatenated in grammar order, with IPv6 literals
 * generated as the nine alternatives, and the pattern is compiled once when the class is first
 * used.
 */
using System.Text.RegularExpressions;

namespace Altevio;

/// <summary>The URI grammar of RFC 3986 §3 (scheme ":" hier-part ["?" query] ["#" fragment]).</summary>
internal static class Rfc3986
{
    const string Unreserved = "A-Za-z0-9\\-._~", SubDelims = "!$&'()*+,;=";
    const string Pct = "%[0-9A-Fa-f]{2}";
    const string PChar = "(?:[" + Unreserved + SubDelims + ":@]|" + Pct + ")";
    const string Segment = PChar + "*", SegmentNz = PChar + "+";
    const string DecOctet = "(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9][0-9]|[0-9])";
    const string IPv4 = DecOctet + "\\." + DecOctet + "\\." + DecOctet + "\\." + DecOctet;
    const string H16 = "[0-9A-Fa-f]{1,4}", Ls32 = "(?:" + H16 + ":" + H16 + "|" + IPv4 + ")";

    /// <summary>The nine forms of IPv6address: up to i + 1 groups before "::", then the rest.</summary>
    static string IPv6()
    {
        string Groups(int n) => "(?:" + H16 + ":){" + n + "}";
        string Head(int max) => "(?:(?:" + H16 + ":){0," + max + "}" + H16 + ")?";
        var forms = new List<string> { Groups(6) + Ls32, "::" + Groups(5) + Ls32 };
        for (int i = 0; i <= 6; i++)
        {
            // Example, i = 2: up to three groups, then "::", then two groups and ls32. With i = 5
            // a single h16 follows "::", and with i = 6 nothing does.
            string tail = i < 5 ? Groups(4 - i) + Ls32 : i == 5 ? H16 : "";
            forms.Add(Head(i) + "::" + tail);
        }
        return "(?:" + string.Join("|", forms) + ")";
    }

    static readonly string IPvFuture = "v[0-9A-Fa-f]+\\.[" + Unreserved + SubDelims + ":]+";
    static readonly string Host = "(?:\\[(?:" + IPv6() + "|" + IPvFuture + ")\\]|(?:[" + Unreserved + SubDelims + "]|" + Pct + ")*)";
    static readonly string Authority = "(?:(?:[" + Unreserved + SubDelims + ":]|" + Pct + ")*@)?" + Host + "(?::[0-9]*)?";
    static readonly string HierPart = "(?://" + Authority + "(?:/" + Segment + ")*"
        + "|/(?:" + SegmentNz + "(?:/" + Segment + ")*)?"
        + "|" + SegmentNz + "(?:/" + Segment + ")*"
        + "|)";
    static readonly string QueryOrFragment = "(?:" + PChar + "|[/?])*";
    /// <summary>
    /// \z is used rather than $ so that input ending in a newline fails the match.
    /// </summary>
    static readonly Regex Uri = new("^[A-Za-z][A-Za-z0-9+\\-.]*:" + HierPart + "(?:\\?" + QueryOrFragment + ")?(?:#" + QueryOrFragment + ")?\\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Null returns false here instead of reaching IsMatch, which throws on null.
    /// </summary>
    public static bool IsUri(string text) => text != null && Uri.IsMatch(text);
}
