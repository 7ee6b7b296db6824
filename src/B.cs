/*
 * Byte-array helpers for building, slicing, searching, splitting and joining buffers, plus big-
 * and little-endian integer packing. Strings become bytes through Latin-1, so chars 0 to 255 map
 * to single bytes. The range helpers clamp or return false or -1 on bad ranges, while the integer
 * readers index directly and throw past the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altevio
{
    internal static class B
    {
        public static readonly Encoding Latin1 = Encoding.Latin1;
        public static readonly Encoding Ascii = Encoding.ASCII;
        /// <summary>
        /// Decoding with this instance throws on malformed UTF-8, and it writes no byte-order mark.
        /// </summary>
        public static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        public static byte[] A(string s) => Latin1.GetBytes(s);

        public static byte[] Cat(params byte[][] parts)
        {
            int n = 0;
            foreach (var p in parts) n += p.Length;
            var b = new byte[n]; int pos = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, b, pos, p.Length); pos += p.Length; }
            return b;
        }
        /// <summary>
        /// Clamps start to 0 and end to the array length, and returns an empty array when nothing
        /// remains; for a 5-byte array, S(d, 3, 10) returns bytes 3 and 4.
        /// </summary>
        public static byte[] S(byte[] d, int start, int? end = null) { int e = end ?? d.Length; if (start < 0) start = 0; if (e > d.Length) e = d.Length; if (start >= e) return Array.Empty<byte>(); return d.AsSpan(start, e - start).ToArray(); }
        public static bool At(byte[] d, int pos, byte[] prefix)
        {
            // A position equal to the length is allowed, and there only an empty prefix matches.
            if (pos < 0 || pos > d.Length) return false;
            return d.AsSpan(pos).StartsWith(prefix);
        }
        public static bool At(byte[] d, int pos, string prefix) => At(d, pos, A(prefix));
        public static bool Ends(byte[] d, byte[] suffix) => d.AsSpan().EndsWith(suffix);
        public static int Find(byte[] d, byte[] pat, int start = 0, int? end = null)
        {
            int e = Math.Min(end ?? d.Length, d.Length);
            if (start < 0) start = 0;
            if (start > e) return -1;
            // The span starts at start, so the match index is shifted back to an absolute
            // position; for "abcab" with pattern "ab" from 1, the span match at 2 gives 3.
            int r = d.AsSpan(start, e - start).IndexOf(pat);
            return r >= 0 ? r + start : -1;
        }
        public static int RFind(byte[] d, byte[] pat, int start = 0, int? end = null)
        {
            int e = Math.Min(end ?? d.Length, d.Length);
            if (start < 0) start = 0;
            if (start > e) return -1;
            // Same window rules as Find, but returns the last match inside the window.
            int r = d.AsSpan(start, e - start).LastIndexOf(pat);
            return r >= 0 ? r + start : -1;
        }
        public static bool Contains(byte[] d, byte[] pat) => Find(d, pat) >= 0;
        public static bool Eq(byte[] a, byte[] b) { if (a == null || b == null) return a == null && b == null; return a.AsSpan().SequenceEqual(b); }
        public static bool Eq(byte[] d, int start, int end, byte[] b)
        {
            // An out-of-range window gives false instead of throwing.
            if (start < 0 || end > d.Length || start > end) return false;
            return d.AsSpan(start, end - start).SequenceEqual(b);
        }
        public static List<byte[]> Split(byte[] d, byte sep)
        {
            var o = new List<byte[]>(); int st = 0;
            // Empty fields are kept: "a,,b" split on a comma gives three parts with an empty
            // middle, and empty input gives one empty part.
            for (int i = 0; i < d.Length; i++) if (d[i] == sep) { o.Add(S(d, st, i)); st = i + 1; }
            o.Add(S(d, st, null)); return o;
        }
        public static byte[] Join(byte[] sep, IEnumerable<byte[]> parts)
        {
            using var ms = new MemoryStream();
            bool first = true;
            foreach (var p in parts) { if (!first) ms.Write(sep); ms.Write(p); first = false; }
            return ms.ToArray();
        }
        public static uint Be32(byte[] d, int pos) => (uint)d[pos] << 24 | (uint)d[pos + 1] << 16 | (uint)d[pos + 2] << 8 | (uint)d[pos + 3];
        public static ulong Be64(byte[] d, int pos) => (ulong)Be32(d, pos) << 32 | Be32(d, pos + 4);
        public static int Be16(byte[] d, int pos) => d[pos] << 8 | d[pos + 1];
        public static uint Le32(byte[] d, int pos) => (uint)(d[pos] | d[pos + 1] << 8 | d[pos + 2] << 16 | d[pos + 3] << 24);
        public static int Le16(byte[] d, int pos) => d[pos] | d[pos + 1] << 8;
        /// <summary>
        /// Only the low 32 bits of v are written; 0x100000001 becomes 00 00 00 01.
        /// </summary>
        public static byte[] ToBe32(long v) => new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        public static byte[] ToBe16(int v) => new byte[] { (byte)(v >> 8), (byte)v };
        public static byte[] ToLe32(long v) => new byte[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) };
        public static byte[] ToLe16(int v) => new byte[] { (byte)v, (byte)(v >> 8) };
        public static string B64(byte[] d) => Convert.ToBase64String(d);
    }
}
