/*
 * Lints HTML, JavaScript and CSS with hand-written scanners over decoded text, and parses JSON
 * strictly over raw bytes so it can report the root object's member byte offsets. Each public
 * entry point throws TextFormatError, or TextDuplicateKeyError for a repeated JSON key, at the
 * first problem it finds and returns normally otherwise. The HTML, CSS and JavaScript checks first
 * decode UTF-8 with NUL bytes rejected, drop one leading U+FEFF, and then, for CSS and JavaScript,
 * walk an array of code points. The JSON functions share SkipWs, ParseString and ParseValue, with
 * ParseObjectInner both validating nested objects and collecting the root's members. Nothing is
 * shared between calls; the JavaScript scanner keeps its state in locals captured by its local
 * function ScanTemplate.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Altevio;

/// <summary>
/// Best-effort lint for text member formats (HTML, CSS, JavaScript, JSON).
/// Not a conformance validator: code quality is out of scope.
/// Deterministic stdlib-only parsing.
/// </summary>
internal static class TextFormats
{
    // ------------------------------------------------------------ Decoding

    private static string DecodeUtf8NoNul(byte[] data, string label)
    {
        // The NUL test runs on the raw bytes before decoding, so input that holds a zero byte and
        // is also ill-formed UTF-8 is reported as a NUL error.
        if (System.Array.IndexOf(data, (byte)0) >= 0)
        {
            throw new TextFormatError(label + " must not contain NUL bytes");
        }

        try
        {
            // A DecoderFallbackException from this decode is turned into a TextFormatError that
            // carries the caller's label, so callers see a single error type.
            return B.StrictUtf8.GetString(data);
        }
        catch (System.Text.DecoderFallbackException)
        {
            throw new TextFormatError(label + " must be valid UTF-8");
        }
    }

    /// <summary>
    /// Turns the text into Unicode scalar values so that a character outside the BMP takes one
    /// slot, not two UTF-16 units; the CSS and JavaScript scanners index this array, and Find
    /// compares against it.
    /// </summary>
    private static int[] CodePoints(string s)
    {
        var points = new List<int>(s.Length);
        foreach (var r in s.EnumerateRunes())
        {
            points.Add(r.Value);
        }

        return points.ToArray();
    }

    // ---------------------------------------------------------------- HTML

    private const string HtmlWs = " \t\r\n\f";
    /// <summary>
    /// Elements whose content is skipped as raw text up to the matching closing tag, so markup
    /// inside them is never tokenised.
    /// </summary>
    private static readonly HashSet<string> HtmlRawTags = new()
    {
        "script", "style", "textarea", "title",
    };
    /// <summary>
    /// Anchored with \A to the start of the slice it is given. "&lt;!DOCTYPE html&gt;" and
    /// "&lt;!doctype  html lang&gt;" match, while "&lt;!doctype htmlx&gt;" does not, because "html"
    /// must be followed by whitespace or '&gt;'.
    /// </summary>
    private static readonly Regex HtmlDoctype = new(
        @"\A<!doctype\s+html(?:\s|>)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A tag name is an ASCII letter followed by letters, digits, ':' or '-'. "&lt;1&gt;" and
    /// "&lt;!x&gt;" therefore fail it, and the scanner then treats their '&lt;' as text.
    /// </summary>
    private static readonly Regex HtmlTagName = new(
        @"\A[A-Za-z][A-Za-z0-9:-]*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Makes a single left-to-right pass with no tree and no nesting checks. firstLower records
    /// whether the document has been opened by a DOCTYPE or an &lt;html&gt; tag, and lastToken
    /// records the latest significant token. Only the start and the end of the document are
    /// enforced.
    /// </summary>
    public static void CheckHtml(byte[] data)
    {
        string text = DecodeUtf8NoNul(data, "HTML");
        // Only one leading BOM is removed; a second U+FEFF counts as character data.
        if (text.StartsWith('\uFEFF'))
        {
            text = text[1..];
        }

        int n = text.Length;
        var pos = 0;
        string? firstLower = null;
        string? lastToken = null;
        while (pos < n)
        {
            char ch = text[pos];
            // Whitespace between tokens is skipped without touching lastToken, so trailing
            // whitespace after </html> is accepted.
            if (HtmlWs.Contains(ch))
            {
                pos++;
                continue;
            }

            if (ch != '<')
            {
                // Character data before the root is malformed HTML.
                if (firstLower is null)
                {
                    throw new TextFormatError("HTML must begin with <!DOCTYPE html> or <html>");
                }

                // A run of character data extends to the next '<', or to the end of the input when
                // there is none, and is consumed in one step.
                int lt = text.IndexOf('<', pos);
                if (lt < 0)
                {
                    lt = n;
                }

                if (text[pos..lt].Trim(HtmlWs.ToCharArray()).Length > 0)
                {
                    lastToken = "text";
                }

                pos = lt;
                continue;
            }

            // Comments never set firstLower or lastToken, so they may appear before the root and
            // after </html>.
            if (At(text, pos, "<!--"))
            {
                int p = pos + 4;
                // "<!-->" and "<!--->" are treated as complete empty comments.
                if (At(text, p, ">"))
                {
                    pos = p + 1;
                }
                else if (At(text, p, "->"))
                {
                    pos = p + 2;
                }
                else
                {
                    int i1 = text.IndexOf("-->", p, System.StringComparison.Ordinal);
                    int i2 = text.IndexOf("--!>", p, System.StringComparison.Ordinal);
                    if (i1 < 0 && i2 < 0)
                    {
                        throw new TextFormatError("Unclosed HTML comment");
                    }

                    // The comment ends at whichever terminator comes first. For example, with
                    // "-->" at 10 and no "--!>", pos becomes 13; with "--!>" at 8 and "-->" at 20,
                    // pos becomes 12.
                    pos = (i1 >= 0 && (i2 < 0 || i1 < i2)) ? i1 + 3 : i2 + 4;
                }

                continue;
            }

            // A "<!" that is neither a comment nor a DOCTYPE falls through to the start-tag
            // branch. There its '!' fails the tag-name match, so it is handled as a stray '<'.
            if (At(text, pos, "<!") && HtmlDoctype.IsMatch(text[pos..]))
            {
                // The declaration ends at the first '>' after "<!", and whatever lies between is
                // not inspected.
                int gt = text.IndexOf('>', pos + 2);
                if (gt < 0)
                {
                    throw new TextFormatError("Unclosed HTML DOCTYPE declaration");
                }

                // Only the first DOCTYPE or <html> opens the document. A later DOCTYPE changes
                // lastToken alone.
                firstLower ??= "doctype";
                lastToken = "doctype";
                pos = gt + 1;
                continue;
            }

            if (At(text, pos, "</"))
            {
                // The name must follow "</" directly, so "</ p>" is rejected as malformed.
                var cm = HtmlTagName.Match(text[(pos + 2)..]);
                if (!cm.Success)
                {
                    throw new TextFormatError("Malformed HTML closing tag");
                }

                // Names are lowercased, so "</HTML>" also satisfies the final "/html" check.
                string name = cm.Value.ToLowerInvariant();
                int gt = text.IndexOf('>', pos + 2 + name.Length);
                if (gt < 0)
                {
                    throw new TextFormatError("Unclosed HTML closing tag");
                }

                // A closing tag cannot open the document, even "</html>".
                if (firstLower is null)
                {
                    throw new TextFormatError("HTML must begin with <!DOCTYPE html> or <html>");
                }

                lastToken = "/" + name;
                pos = gt + 1;
                continue;
            }

            // Start tag: the name comes right after '<', and the loop below looks for the tag's
            // closing '>'.
            var m = HtmlTagName.Match(text[(pos + 1)..]);
            if (!m.Success)
            {
                // Stray '<' not starting a tag; treated as text.
                if (firstLower is null)
                {
                    throw new TextFormatError("HTML must begin with <!DOCTYPE html> or <html>");
                }

                lastToken = "text";
                pos += 1;
                continue;
            }

            string tagName = m.Value.ToLowerInvariant();
            int k = pos + 1 + tagName.Length;
            char? quote = null;
            // Quote tracking stops a '>' inside an attribute value from ending the tag; in <a
            // title="x>y"> the tag ends at the final '>'. A quote is recognised at any point in
            // the tag, not only after '='.
            while (k < n)
            {
                char c = text[k];
                if (quote is not null)
                {
                    if (c == quote.Value)
                    {
                        quote = null;
                    }
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == '>')
                {
                    break;
                }

                k++;
            }

            // k reaches n when no unquoted '>' was found; an open quote at that point means the
            // value never closed.
            if (k >= n || quote is not null)
            {
                throw new TextFormatError("Unclosed HTML tag");
            }

            // With no DOCTYPE before it, the first tag must be <html>; "<head>" as the first tag
            // fails, while after a DOCTYPE any tag is allowed.
            if (firstLower is null)
            {
                if (tagName != "html")
                {
                    throw new TextFormatError("HTML must begin with <!DOCTYPE html> or <html>");
                }

                firstLower = "html";
            }
            // The tag counts as self-closing when the character before '>' is '/', as in "<br/>".
            // k is at least pos+2 here, so k-1 is always inside the tag.
            bool selfClosing = text[k - 1] == '/';
            lastToken = tagName;
            pos = k + 1;
            // A self-closing raw-text tag such as "<script/>" has no content to skip.
            if (HtmlRawTags.Contains(tagName) && !selfClosing)
            {
                var closeRe = new Regex(
                    "</" + tagName + "(?=[\\s/>])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // Raw-text content is skipped up to "</name" followed by whitespace, "/" or ">",
                // matched case-insensitively. A "<" or tag inside script, style, textarea or title
                // is therefore not parsed. tagName is one of those four names, so it adds no regex
                // metacharacters.
                Match rm = closeRe.Match(text, pos);
                if (!rm.Success)
                {
                    throw new TextFormatError($"Unclosed <{tagName}> element in HTML");
                }

                // The closing tag runs from the matched "</name" to the next '>', so attributes in
                // it are skipped without being checked.
                int gt = text.IndexOf('>', rm.Index + rm.Length);
                if (gt < 0)
                {
                    throw new TextFormatError($"Unclosed </{tagName}> tag in HTML");
                }

                lastToken = "/" + tagName;
                pos = gt + 1;
            }
        }

        // firstLower is still null when the input was empty, or held only whitespace and comments.
        if (firstLower is not ("doctype" or "html"))
        {
            throw new TextFormatError("HTML must begin with <!DOCTYPE html> or <html>");
        }

        // lastToken holds the last significant token. Whitespace and comments leave it
        // unchanged and may follow </html>, but text or any tag afterwards fails this check.
        if (lastToken != "/html")
        {
            throw new TextFormatError("HTML must end with </html>");
        }
    }

    /// <summary>
    /// Ordinal prefix test. A position outside 0..Length gives false, and a position equal to
    /// Length matches only an empty prefix.
    /// </summary>
    private static bool At(string s, int pos, string prefix)
    {
        return pos >= 0 && pos <= s.Length && s.AsSpan(pos).StartsWith(prefix, System.StringComparison.Ordinal);
    }

    // ------------------------------------------------------------ CSS / JS

    private static bool IsLineTerm(int c) => c == '\n' || c == '\r' || c == 0x2028 || c == 0x2029;

    /// <summary>
    /// ASCII letters are found by setting bit 0x20 to fold case. 'A' (0x41) becomes 'a' (0x61),
    /// while '@' (0x40) becomes '`' (0x60) and '[' (0x5B) becomes '{' (0x7B), both outside
    /// 'a'..'z'. Other code points use Rune.IsLetter, after Rune.IsValid rules out surrogates and
    /// out-of-range values.
    /// </summary>
    private static bool PyIsAlpha(int c)
    {
        if (c < 0x80)
        {
            return ((c | 0x20) >= 'a') && ((c | 0x20) <= 'z');
        }
        return Rune.IsValid(c) && Rune.IsLetter(new Rune(c));
    }

    private static bool PyIsDigit(int c)
    {
        // ASCII digits, plus any code point that has a Unicode digit value.
        if (c < 0x80)
        {
            return c >= '0' && c <= '9';
        }
        // GetDigitValue returns -1 for a character with no decimal digit value.
        return Rune.IsValid(c)
            && System.Globalization.CharUnicodeInfo.GetDigitValue(new Rune(c).ToString(), 0) >= 0;
    }

    /// <summary>
    /// Outside ASCII this also admits characters that have only a numeric value, such as vulgar
    /// fractions or Roman numeral letters.
    /// </summary>
    private static bool PyIsAlnum(int c)
    {
        if (c < 0x80)
        {
            return PyIsAlpha(c) || (c >= '0' && c <= '9');
        }

        // Letters, digits, and every other character with a numeric value.
        if (PyIsAlpha(c) || PyIsDigit(c))
        {
            return true;
        }
        return Rune.IsValid(c)
            && System.Globalization.CharUnicodeInfo.GetNumericValue(new Rune(c).ToString(), 0) != -1;
    }

    private static bool PyIsSpace(int c)
    {
        // The C0 separators U+001C..U+001F and the Unicode White_Space set.
        if (c >= 0x1C && c <= 0x1F)
        {
            return true;
        }
        // Rune.IsWhiteSpace covers tab, LF, VT, FF, CR and space in ASCII, along with characters
        // such as U+0085 and U+00A0.
        return Rune.IsValid(c) && Rune.IsWhiteSpace(new Rune(c));
    }

    /// <summary>
    /// Naive search for an ASCII pattern in a code-point array. Each pattern char equals its code
    /// point, so a direct comparison works. A negative start is clamped to 0, and -1 means no
    /// match, including when fewer than pat.Length elements remain.
    /// </summary>
    private static int Find(int[] t, string pat, int start)
    {
        for (int i = System.Math.Max(0, start); i + pat.Length <= t.Length; i++)
        {
            bool ok = true;
            for (int j = 0; j < pat.Length; j++)
            {
                if (t[i + j] != pat[j])
                {
                    ok = false;
                    break;
                }
            }

            if (ok)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// After one of these words a '/' starts a regular expression, not a division: "return /x/g" is
    /// a regex, while "a / b" is a division because a is an identifier that is not in this set.
    /// </summary>
    private static readonly HashSet<string> JsRegexKeywords = new()
    {
        "return", "case", "throw", "in", "of", "typeof", "void", "delete",
        "new", "yield", "await", "else", "do", "export", "default",
    };

    /// <summary>
    /// After any of these single characters a '/' starts a regex. '-', ')', ']', '}' and '++'/'--'
    /// are handled by their own branches in CheckJs.
    /// </summary>
    private const string JsRegexPunct = "([{,;:=!?&|^~+*%<>";

    /// <summary>
    /// A tokenizer-level scan, not a parser. It skips comments, string, template and regex literals
    /// so that delimiters inside them are not misread, and it fails only on constructs that never
    /// close. The main heuristic is regexAllowed, which every token updates and which decides
    /// whether the next '/' starts a regex or is division. Braces are counted only to find where a
    /// template substitution ends.
    /// </summary>
    public static void CheckJs(byte[] data)
    {
        if (data.Length == 0)
        {
            throw new TextFormatError("JavaScript file is empty");
        }

        string text = DecodeUtf8NoNul(data, "JavaScript");
        if (text.StartsWith('\uFEFF'))
        {
            text = text[1..];
        }

        int[] t = CodePoints(text);
        int n = t.Length;
        int i = 0;
        // A "#!" first line is skipped up to its line terminator, which the whitespace branch then
        // consumes.
        if (n >= 2 && t[0] == '#' && t[1] == '!')
        {
            while (i < n && !IsLineTerm(t[i]))
            {
                i++;
            }
        }

        // Starts true so that a file beginning with "/re/" reads it as a regex.
        bool regexAllowed = true;
        string prevWord = "";
        // A stack holding the brace depth at the moment each "${" opened. When a '}' brings
        // braceDepth back to the top value, that brace closes the substitution and scanning
        // returns to the template text.
        var templateBraces = new List<int>();
        // One entry per open '(' records whether it followed if, while, for or with. Closing such
        // a condition allows a regex, as in "if (x) /re/.test(y)", while after other parentheses a
        // '/' is division.
        var stack = new List<bool>();
        int braceDepth = 0;

        // Scans template text from pos, which is just after the backtick or the '}' of a
        // substitution. It returns the index after the closing backtick, or after "${" once it has
        // pushed the current depth. For `a${b}c`, "${" is met at depth 0, so 0 is pushed and the
        // depth becomes 1. The main loop then reads b, and its '}' drops the depth back to 0,
        // which matches the top of the stack, so the scan resumes at c.
        int ScanTemplate(int pos)
        {
            while (pos < n)
            {
                int c = t[pos];
                if (c == '\\')
                {
                    // A backslash skips the next code point. pos > n means the backslash was the
                    // last code point.
                    pos += 2;
                    if (pos > n)
                    {
                        throw new TextFormatError("Unterminated escape in JavaScript template literal");
                    }

                    continue;
                }

                if (c == '`')
                {
                    regexAllowed = false;
                    prevWord = "";
                    return pos + 1;
                }

                if (c == '$' && pos + 1 < n && t[pos + 1] == '{')
                {
                    templateBraces.Add(braceDepth);
                    braceDepth++;
                    regexAllowed = true;
                    prevWord = "";
                    return pos + 2;
                }

                pos++;
            }

            throw new TextFormatError("Unclosed template literal in JavaScript");
        }

        while (i < n)
        {
            int c = t[i];
            if (PyIsSpace(c))
            {
                i++;
                continue;
            }

            if (c == '/')
            {
                // nc is -1 at the end of input, so no '/' or '*' test can match there.
                int nc = i + 1 < n ? t[i + 1] : -1;
                if (nc == '/')
                {
                    i += 2;
                    while (i < n && !IsLineTerm(t[i]))
                    {
                        i++;
                    }

                    continue;
                }

                if (nc == '*')
                {
                    int p = Find(t, "*/", i + 2);
                    if (p < 0)
                    {
                        throw new TextFormatError("Unclosed block comment in JavaScript");
                    }

                    i = p + 2;
                    continue;
                }

                // Regex literal: scan to an unescaped '/' outside a character class. A line
                // terminator inside is an error, and letters after the closing '/' are taken as
                // flags, for example "gi".
                if (regexAllowed)
                {
                    i++;
                    var inClass = false;
                    var closed = false;
                    while (i < n)
                    {
                        int d = t[i];
                        if (IsLineTerm(d))
                        {
                            throw new TextFormatError("Unterminated regular expression in JavaScript");
                        }

                        if (d == '\\')
                        {
                            i += 2;
                            if (i > n)
                            {
                                throw new TextFormatError("Unterminated regular expression escape in JavaScript");
                            }

                            continue;
                        }

                        // Inside [...] a '/' does not close the regex, so "/[/]/" is one literal.
                        if (d == '[')
                        {
                            inClass = true;
                        }
                        else if (d == ']' && inClass)
                        {
                            inClass = false;
                        }
                        else if (d == '/' && !inClass)
                        {
                            i++;
                            while (i < n && PyIsAlpha(t[i]))
                            {
                                i++;
                            }

                            closed = true;
                            break;
                        }

                        i++;
                    }

                    if (!closed)
                    {
                        throw new TextFormatError("Unclosed regular expression in JavaScript");
                    }

                    regexAllowed = false;
                    prevWord = "";
                    continue;
                }

                // Division, or the "/=" operator; an operand follows, so a regex may come next.
                i += nc == '=' ? 2 : 1;
                regexAllowed = true;
                prevWord = "";
                continue;
            }

            // String literal: a backslash escapes any code point, including a line terminator used
            // as a line continuation. An unescaped CR or LF is an error, while U+2028 and U+2029
            // are accepted.
            if (c == '"' || c == '\'')
            {
                int quote = c;
                i++;
                var closed = false;
                while (i < n)
                {
                    int d = t[i];
                    if (d == '\\')
                    {
                        i += 2;
                        if (i > n)
                        {
                            throw new TextFormatError("Unterminated string escape in JavaScript");
                        }

                        // After a backslash-CR, i points past the CR. A following LF belongs to
                        // the same line continuation and is skipped as well.
                        if (t[i - 1] == '\r' && i < n && t[i] == '\n')
                        {
                            i++;
                        }

                        continue;
                    }

                    if (d == '\n' || d == '\r')
                    {
                        throw new TextFormatError("Unterminated string literal in JavaScript");
                    }

                    if (d == quote)
                    {
                        i++;
                        closed = true;
                        break;
                    }

                    i++;
                }

                if (!closed)
                {
                    throw new TextFormatError("Unclosed string literal in JavaScript");
                }

                regexAllowed = false;
                prevWord = "";
                continue;
            }

            if (c == '`')
            {
                i = ScanTemplate(i + 1);
                continue;
            }

            // A '{' may open either a block or an object literal, and a regex is allowed after
            // either.
            if (c == '{')
            {
                braceDepth++;
                regexAllowed = true;
                prevWord = "";
                i++;
                continue;
            }

            // When this brace closes a "${" substitution, scanning goes back into the template
            // text. Otherwise it ends a block, after which a regex may start.
            if (c == '}')
            {
                braceDepth--;
                if (templateBraces.Count > 0 && braceDepth == templateBraces[^1])
                {
                    templateBraces.RemoveAt(templateBraces.Count - 1);
                    i = ScanTemplate(i + 1);
                    continue;
                }

                regexAllowed = true;
                prevWord = "";
                i++;
                continue;
            }

            // Identifier or keyword. The word is rebuilt from its code points, and only words in
            // JsRegexKeywords allow a regex after them. prevWord is kept so that a following '('
            // can tell a control-statement condition from a call.
            if (PyIsAlpha(c) || c == '$' || c == '_')
            {
                int start = i;
                i++;
                while (i < n && (PyIsAlnum(t[i]) || t[i] == '$' || t[i] == '_'))
                {
                    i++;
                }

                var sb = new StringBuilder();
                for (int k = start; k < i; k++)
                {
                    // The code points came from EnumerateRunes, so each one is a valid scalar
                    // value for ConvertFromUtf32.
                    sb.Append(char.ConvertFromUtf32(t[k]));
                }

                string word = sb.ToString();
                regexAllowed = JsRegexKeywords.Contains(word);
                prevWord = word;
                continue;
            }

            // A numeric literal takes digits, letters, '.' and '_', so "0x1F", "1.5e3", "10n" and
            // "1_000" each form one token. A '-' or '+' in an exponent ends the token.
            if (PyIsDigit(c))
            {
                i++;
                while (i < n && (PyIsAlnum(t[i]) || t[i] == '.' || t[i] == '_'))
                {
                    i++;
                }

                regexAllowed = false;
                prevWord = "";
                continue;
            }

            if (c == '(')
            {
                stack.Add(prevWord == "if" || prevWord == "while" || prevWord == "for" || prevWord == "with");
                regexAllowed = true;
                prevWord = "";
                i++;
                continue;
            }

            // An unmatched ')' is treated as the end of an expression, so a '/' after it is
            // division.
            if (c == ')')
            {
                if (stack.Count > 0)
                {
                    regexAllowed = stack[^1];
                    stack.RemoveAt(stack.Count - 1);
                }
                else
                {
                    regexAllowed = false;
                }

                prevWord = "";
                i++;
                continue;
            }

            // After ']' an operand has ended, so in "a[0] / 2" the '/' is division.
            if (c == ']')
            {
                regexAllowed = false;
                prevWord = "";
                i++;
                continue;
            }

            // "++" and "--" leave regexAllowed as it was, so in "x++ / 2" the value false left by
            // x still holds and the '/' is division.
            if ((c == '+' || c == '-') && i + 1 < n && t[i + 1] == c)
            {
                prevWord = "";
                i += 2;
                continue;
            }

            // '-' is listed separately because it is not in JsRegexPunct. Characters such as '.'
            // and '@' clear regexAllowed.
            regexAllowed = (c >= 0 && c < 0x80 && JsRegexPunct.Contains((char)c)) || c == '-';
            prevWord = "";
            i++;
        }

        // Every "${" must have been closed by the end of input; an unclosed template literal is
        // reported earlier by ScanTemplate.
        if (templateBraces.Count > 0)
        {
            throw new TextFormatError("Unclosed template expression in JavaScript");
        }
    }

    /// <summary>
    /// Checks that comments and strings close, that strings do not span lines, and that braces and
    /// parentheses balance without ever closing before they open. Square brackets are not counted.
    /// For example, "a{b:c(d)}" ends with both depths at 0.
    /// </summary>
    public static void CheckCss(byte[] data)
    {
        if (data.Length == 0)
        {
            throw new TextFormatError("CSS file is empty");
        }

        string text = DecodeUtf8NoNul(data, "CSS");
        if (text.StartsWith('\uFEFF'))
        {
            text = text[1..];
        }

        int[] t = CodePoints(text);
        int n = t.Length;
        int i = 0;
        int braceDepth = 0;
        int parenDepth = 0;
        while (i < n)
        {
            int c = t[i];
            if (c == '/' && i + 1 < n && t[i + 1] == '*')
            {
                int p = Find(t, "*/", i + 2);
                if (p < 0)
                {
                    throw new TextFormatError("Unclosed comment in CSS");
                }

                i = p + 2;
                continue;
            }

            // An unescaped LF, CR or FF inside a string is an error, and a backslash before one of
            // them continues the string.
            if (c == '"' || c == '\'')
            {
                int quote = c;
                i++;
                var closed = false;
                while (i < n)
                {
                    int d = t[i];
                    if (d == '\\')
                    {
                        i += 2;
                        if (i > n)
                        {
                            throw new TextFormatError("Unterminated escape in CSS string");
                        }

                        // An escaped CR followed by LF continues the line as one break.
                        if (t[i - 1] == '\r' && i < n && t[i] == '\n')
                        {
                            i++;
                        }

                        continue;
                    }

                    if (d == '\n' || d == '\r' || d == '\f')
                    {
                        throw new TextFormatError("Unterminated string in CSS");
                    }

                    if (d == quote)
                    {
                        i++;
                        closed = true;
                        break;
                    }

                    i++;
                }

                if (!closed)
                {
                    throw new TextFormatError("Unclosed string in CSS");
                }

                continue;
            }

            // Outside strings a backslash escapes the next code point, so "\{" or "\)" is not
            // counted toward balance.
            if (c == '\\')
            {
                if (i + 1 >= n)
                {
                    throw new TextFormatError("Dangling escape at end of CSS");
                }

                i += 2;
                continue;
            }

            if (c == '{')
            {
                braceDepth++;
            }
            else if (c == '}')
            {
                braceDepth--;
                if (braceDepth < 0)
                {
                    throw new TextFormatError("Unbalanced '}' in CSS");
                }
            }
            else if (c == '(')
            {
                parenDepth++;
            }
            else if (c == ')')
            {
                parenDepth--;
                if (parenDepth < 0)
                {
                    throw new TextFormatError("Unbalanced ')' in CSS");
                }
            }

            i++;
        }

        // Both depths must be back to zero, which the earlier checks have kept from ever going
        // negative.
        if (braceDepth != 0 || parenDepth != 0)
        {
            throw new TextFormatError("Unclosed block or parentheses in CSS");
        }
    }

    // ---------------------------------------------------------------- JSON

    private const int JsonMaxDepth = 256;

    /// <summary>
    /// Only the four JSON whitespace bytes count; FF, VT and non-ASCII spaces are invalid between
    /// tokens.
    /// </summary>
    private static bool IsJsonWs(byte b) => b == ' ' || b == '\t' || b == '\n' || b == '\r';

    private static bool IsHex(byte b)
    {
        return (b >= '0' && b <= '9') || (b >= 'a' && b <= 'f') || (b >= 'A' && b <= 'F');
    }

    /// <summary>
    /// Returns d.Length when only whitespace remains.
    /// </summary>
    private static int SkipWs(byte[] d, int pos)
    {
        while (pos < d.Length && IsJsonWs(d[pos]))
        {
            pos++;
        }

        return pos;
    }

    /// <summary>
    /// Parses a string starting at its opening quote and returns the decoded value with the index
    /// after the closing quote. Every byte of a multi-byte UTF-8 sequence is 0x80 or above, so none
    /// can be taken for '"', '\\' or a control byte, and each run of unescaped bytes splits only on
    /// whole characters before Utf8Segment decodes it.
    /// </summary>
    private static (string Value, int End) ParseString(byte[] d, int pos)
    {
        int n = d.Length;
        if (pos >= n || d[pos] != (byte)'"')
        {
            throw new TextFormatError("Expected JSON string");
        }

        pos++;
        var sb = new StringBuilder();
        int litStart = pos;
        while (pos < n)
        {
            byte c = d[pos];
            if (c == (byte)'"')
            {
                if (pos > litStart)
                {
                    sb.Append(Utf8Segment(d, litStart, pos));
                }

                return (sb.ToString(), pos + 1);
            }

            // Bytes below 0x20 must be escaped; 0x7F is allowed as is.
            if (c < 0x20)
            {
                throw new TextFormatError("Unescaped control character in JSON string");
            }

            if (c == (byte)'\\')
            {
                if (pos > litStart)
                {
                    sb.Append(Utf8Segment(d, litStart, pos));
                }

                pos++;
                if (pos >= n)
                {
                    throw new TextFormatError("Unterminated JSON string escape");
                }

                byte e = d[pos];
                switch (e)
                {
                    case (byte)'"':
                        sb.Append('"');
                        pos++;
                        break;
                    case (byte)'\\':
                        sb.Append('\\');
                        pos++;
                        break;
                    case (byte)'/':
                        sb.Append('/');
                        pos++;
                        break;
                    case (byte)'b':
                        sb.Append('\b');
                        pos++;
                        break;
                    case (byte)'f':
                        sb.Append('\f');
                        pos++;
                        break;
                    case (byte)'n':
                        sb.Append('\n');
                        pos++;
                        break;
                    case (byte)'r':
                        sb.Append('\r');
                        pos++;
                        break;
                    case (byte)'t':
                        sb.Append('\t');
                        pos++;
                        break;
                    case (byte)'u':
                    {
                        if (pos + 5 > n || !System.Linq.Enumerable.All(
                                System.Linq.Enumerable.Range(pos + 1, 4),
                                k => IsHex(d[k])))
                        {
                            throw new TextFormatError("Invalid \\u escape in JSON string");
                        }

                        int cp = System.Convert.ToInt32(
                            Encoding.ASCII.GetString(d, pos + 1, 4), 16);
                        pos += 5;
                        if (cp >= 0xD800 && cp <= 0xDBFF)
                        {
                            if (pos + 6 > n || d[pos] != '\\' || d[pos + 1] != 'u'
                                || !System.Linq.Enumerable.All(
                                    System.Linq.Enumerable.Range(pos + 2, 4),
                                    k => IsHex(d[k])))
                            {
                                throw new TextFormatError("Unpaired high surrogate in JSON string");
                            }

                            int lo = System.Convert.ToInt32(
                                Encoding.ASCII.GetString(d, pos + 2, 4), 16);
                            if (lo < 0xDC00 || lo > 0xDFFF)
                            {
                                throw new TextFormatError("Invalid surrogate pair in JSON string");
                            }

                            pos += 6;
                            sb.Append((char)cp).Append((char)lo);
                        }
                        else if (cp >= 0xDC00 && cp <= 0xDFFF)
                        {
                            throw new TextFormatError("Unpaired low surrogate in JSON string");
                        }
                        else
                        {
                            sb.Append((char)cp);
                        }

                        break;
                    }
                    default:
                        throw new TextFormatError("Invalid escape sequence in JSON string");
                }

                // The next literal run starts after the escape, so the escape bytes themselves are
                // never decoded as UTF-8.
                litStart = pos;
                continue;
            }

            pos++;
        }

        throw new TextFormatError("Unterminated JSON string");
    }

    private static string Utf8Segment(byte[] d, int start, int end)
    {
        try
        {
            return B.StrictUtf8.GetString(d, start, end - start);
        }
        catch (System.Text.DecoderFallbackException)
        {
            throw new TextFormatError("JSON must be valid UTF-8");
        }
    }

    /// <summary>
    /// Bounds-checked, so a number at the very end of the buffer ends cleanly.
    /// </summary>
    private static bool Digit(byte[] d, int pos) => pos < d.Length && d[pos] >= '0' && d[pos] <= '9';

    /// <summary>
    /// Reads the JSON number grammar: an optional '-', then "0" or digits not starting with 0, an
    /// optional fraction and an optional exponent. It returns the end index and leaves the
    /// following byte for the caller to judge. "-0.5e+3" consumes all 7 bytes, and "01" fails as a
    /// leading zero.
    /// </summary>
    private static int ParseNumber(byte[] d, int pos)
    {
        int n = d.Length;
        if (pos < n && d[pos] == (byte)'-')
        {
            pos++;
        }

        if (!Digit(d, pos))
        {
            throw new TextFormatError("Invalid JSON number");
        }

        if (d[pos] == (byte)'0')
        {
            pos++;
            if (Digit(d, pos))
            {
                throw new TextFormatError("Leading zero in JSON number");
            }
        }
        else
        {
            while (Digit(d, pos))
            {
                pos++;
            }
        }

        if (pos < n && d[pos] == (byte)'.')
        {
            pos++;
            if (!Digit(d, pos))
            {
                throw new TextFormatError("Invalid fractional part in JSON number");
            }

            while (Digit(d, pos))
            {
                pos++;
            }
        }

        if (pos < n && (d[pos] == (byte)'e' || d[pos] == (byte)'E'))
        {
            pos++;
            if (pos < n && (d[pos] == (byte)'+' || d[pos] == (byte)'-'))
            {
                pos++;
            }

            if (!Digit(d, pos))
            {
                throw new TextFormatError("Invalid exponent in JSON number");
            }

            while (Digit(d, pos))
            {
                pos++;
            }
        }

        return pos;
    }

    /// <summary>
    /// Parses one value that starts exactly at pos, with no leading whitespace skipped, and returns
    /// the index after it. Arrays are handled inline; objects go to ParseObjectInner without
    /// collecting, so nested members are not recorded but their duplicate keys are still rejected.
    /// depth counts enclosing containers, with the root object at 1.
    /// </summary>
    private static int ParseValue(byte[] d, int pos, int depth)
    {
        if (depth > JsonMaxDepth)
        {
            throw new TextFormatError("JSON nesting exceeds maximum depth");
        }

        int n = d.Length;
        if (pos >= n)
        {
            throw new TextFormatError("Unexpected end of JSON");
        }

        byte c = d[pos];
        if (c == (byte)'{')
        {
            return ParseObjectInner(d, pos, depth + 1, false).End;
        }

        if (c == (byte)'[')
        {
            // Only an immediate ']' after optional whitespace makes an empty array.
            pos = SkipWs(d, pos + 1);
            if (pos < n && d[pos] == (byte)']')
            {
                return pos + 1;
            }

            while (true)
            {
                // After ',' the next element must be a value, so a trailing comma as in "[1,]"
                // fails here as an invalid value.
                pos = ParseValue(d, pos, depth + 1);
                pos = SkipWs(d, pos);
                if (pos >= n)
                {
                    throw new TextFormatError("Unterminated JSON array");
                }

                if (d[pos] == (byte)']')
                {
                    return pos + 1;
                }

                if (d[pos] != (byte)',')
                {
                    throw new TextFormatError("Expected ',' or ']' in JSON array");
                }

                pos = SkipWs(d, pos + 1);
            }
        }

        if (c == (byte)'"')
        {
            return ParseString(d, pos).End;
        }

        if (c == (byte)'t' && B.At(d, pos, "true"))
        {
            return pos + 4;
        }

        if (c == (byte)'f' && B.At(d, pos, "false"))
        {
            return pos + 5;
        }

        if (c == (byte)'n' && B.At(d, pos, "null"))
        {
            return pos + 4;
        }

        if (c == (byte)'-' || (c >= '0' && c <= '9'))
        {
            return ParseNumber(d, pos);
        }

        // '+', '.', a stray letter and every other byte that starts none of the forms above end up
        // here.
        throw new TextFormatError("Invalid JSON value");
    }

    private static (List<JsonMember> Items, int End) ParseObjectInner(
        byte[] d, int pos, int depth, bool collect)
    {
        if (depth > JsonMaxDepth)
        {
            throw new TextFormatError("JSON nesting exceeds maximum depth");
        }

        int n = d.Length;
        if (pos >= n || d[pos] != (byte)'{')
        {
            throw new TextFormatError("JSON root must be an object {...}");
        }

        pos = SkipWs(d, pos + 1);
        var items = new List<JsonMember>();
        // The key set belongs to this object only, so the same key may appear again in a sibling
        // or nested object.
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        if (pos < n && d[pos] == (byte)'}')
        {
            return (items, pos + 1);
        }

        while (true)
        {
            // ParseString requires a quote here, so "{1:2}" and a trailing comma such as {"a":1,}
            // both fail with "Expected JSON string".
            int keyStart = pos;
            (string key, pos) = ParseString(d, pos);
            if (!seen.Add(key))
            {
                // The error carries the raw key, and its message shows the key in Python repr
                // form.
                throw new TextDuplicateKeyError(
                    "Duplicate JSON object key: " + PyRepr(key), key);
            }

            pos = SkipWs(d, pos);
            if (pos >= n || d[pos] != (byte)':')
            {
                throw new TextFormatError("Expected ':' after JSON object key");
            }

            int valueStart = SkipWs(d, pos + 1);
            // The value is parsed at this object's depth; ParseValue adds one only when it enters
            // an array or object.
            int valueEnd = ParseValue(d, valueStart, depth);
            if (collect)
            {
                items.Add(new JsonMember(key, keyStart, valueStart, valueEnd));
            }

            pos = SkipWs(d, valueEnd);
            if (pos >= n)
            {
                throw new TextFormatError("Unterminated JSON object");
            }

            if (d[pos] == (byte)'}')
            {
                return (items, pos + 1);
            }

            if (d[pos] != (byte)',')
            {
                throw new TextFormatError("Expected ',' or '}' in JSON object");
            }

            pos = SkipWs(d, pos + 1);
        }
    }

    /// <summary>
    /// Python repr() of a str: single quotes, with the interpreter's rules
    /// (double quotes when the string has ' but no ", \x-escapes for C0/C1 and
    /// unassigned code points, printable Unicode printed raw).
    /// </summary>
    internal static string PyRepr(string s)
    {
        // The quote follows Python: "it's" is written with double quotes. When both quote kinds
        // appear, single quotes are used and each ' is escaped.
        char quote = (s.Contains('\'') && !s.Contains('"')) ? '"' : '\'';
        var sb = new StringBuilder().Append(quote);
        foreach (var r in s.EnumerateRunes())
        {
            int cp = r.Value;
            // Only the chosen delimiter is escaped; the other quote kind is written as is.
            if (cp == quote || cp == '\\')
            {
                sb.Append('\\').Append((char)cp);
            }
            else if (cp == '\t')
            {
                sb.Append("\\t");
            }
            else if (cp == '\n')
            {
                sb.Append("\\n");
            }
            else if (cp == '\r')
            {
                sb.Append("\\r");
            }
            else if (cp < 0x20 || cp == 0x7F)
            {
                sb.Append($"\\x{cp:x2}");
            }
            else if (cp < 0x7F)
            {
                // Printable ASCII other than quote/backslash.
                sb.Append((char)cp);
            }
            else
            {
                var cat = Rune.GetUnicodeCategory(r);
                bool nonPrintable = cat is System.Globalization.UnicodeCategory.Control
                    or System.Globalization.UnicodeCategory.Format
                    or System.Globalization.UnicodeCategory.Surrogate
                    or System.Globalization.UnicodeCategory.PrivateUse
                    or System.Globalization.UnicodeCategory.LineSeparator
                    or System.Globalization.UnicodeCategory.ParagraphSeparator
                    or System.Globalization.UnicodeCategory.SpaceSeparator
                    or System.Globalization.UnicodeCategory.OtherNotAssigned;
                if (nonPrintable)
                {
                    if (cp <= 0xFF)
                    {
                        sb.Append($"\\x{cp:x2}");
                    }
                    else if (cp <= 0xFFFF)
                    {
                        sb.Append($"\\u{cp:x4}");
                    }
                    else
                    {
                        sb.Append($"\\U{cp:x8}");
                    }
                }
                else
                {
                    sb.Append(r.ToString());
                }
            }
        }

        return sb.Append(quote).ToString();
    }

    /// <summary>
    /// Parse JSON text strictly and return the root object's member layout.
    /// Restrictions: strict JSON (RFC 8259: no BOM, no NaN, no trailing data),
    /// duplicate object keys forbidden, nesting depth capped.
    /// </summary>
    public static JsonObjectLayout ParseJsonObject(byte[] d)
    {
        if (B.At(d, 0, new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            throw new TextFormatError("JSON must not include a UTF-8 BOM");
        }

        try
        {
            B.StrictUtf8.GetString(d);
        }
        catch (System.Text.DecoderFallbackException)
        {
            throw new TextFormatError("JSON must be valid UTF-8");
        }

        int pos = SkipWs(d, 0);
        if (pos >= d.Length || d[pos] != (byte)'{')
        {
            throw new TextFormatError("JSON root must be an object {...}");
        }

        // The root starts at depth 1, so nesting counts up to JsonMaxDepth from here.
        var (items, end) = ParseObjectInner(d, pos, 1, true);
        if (SkipWs(d, end) != d.Length)
        {
            throw new TextFormatError("Trailing characters after JSON object");
        }

        // end is one past the closing brace, so end-1 is its offset. For "{}" the layout is (0, 1)
        // with no members.
        return new JsonObjectLayout(pos, end - 1, items);
    }

    /// <summary>
    /// Parse the byte range d[start, end) as a JSON array of strings.
    /// </summary>
    public static List<string> ParseJsonStringArray(byte[] d, int start, int end)
    {
        int pos = start;
        if (pos >= end || d[pos] != (byte)'[')
        {
            throw new TextFormatError("\"$altevio\" value must be a JSON array of strings");
        }

        pos = SkipWs(d, pos + 1);
        var vals = new List<string>();
        if (pos < end && d[pos] == (byte)']')
        {
            if (pos + 1 != end)
            {
                throw new TextFormatError("Malformed \"$altevio\" array");
            }

            return vals;
        }

        while (true)
        {
            // ParseString reads within d as a whole; the check below then requires the array to
            // continue before end.
            var (s, nxt) = ParseString(d, pos);
            vals.Add(s);
            pos = SkipWs(d, nxt);
            if (pos >= end)
            {
                throw new TextFormatError("Unterminated \"$altevio\" array");
            }

            if (d[pos] == (byte)']')
            {
                // Content between ']' and end, even whitespace, makes the array malformed.
                if (pos + 1 != end)
                {
                    throw new TextFormatError("Malformed \"$altevio\" array");
                }

                return vals;
            }

            if (d[pos] != (byte)',')
            {
                throw new TextFormatError("Expected \",\" or \"]\" in \"$altevio\" array");
            }

            pos = SkipWs(d, pos + 1);
        }
    }
}
