/*
 * Signs every eligible file under a folder with an ML-DSA key, either by appending a record line
 * to the file's ".altevio" sidecar or, when embedding is requested, by rewriting the record
 * container carried inside the file itself. Files are walked in a sorted order and each is hashed
 * with SHA-512. Existing sidecar and embedded records are kept only if every one of them matches
 * the digest and verifies, and a file that already carries this signer is left alone. Links are
 * checked again before each write, and dot files and dot directories are skipped. The paths that
 * were written are returned.
 */
using System.Security.Cryptography;
using System.Text;

namespace Altevio;

internal static class Folder
{
    private static readonly byte[] LF = { 0x0A };

    // Checks one file's records as a whole: identical digests, each verifying.
    private static List<VerifiedLine> CurrentRecords(byte[]? payload, byte[] digest, string binding)
    {
        if (payload is null) return [];
        // A malformed or unsupported record also yields an empty list, so the sidecar is rebuilt
        // from scratch rather than extended.
        try
        {
            var lines = Core.SplitSidecar(payload);
            var result = new List<VerifiedLine>(lines.Count);
            foreach (var line in lines)
            {
                var record = Core.Parse(Encoding.ASCII.GetString(line));
                // One stale digest or bad signature discards the whole set: after the content
                // changes, the new payload holds only the new line.
                if (!B.Eq(record.Digest, digest) || !Core.SignatureValid(record, binding)) return [];
                result.Add(new VerifiedLine(line, record));
            }
            return result;
        }
        catch (Exception ex) when (ex is AltevioFormatException or AltevioUnsupportedException) { return []; }
    }

    // A record names its signer by entry and by public key, never by domain
    // alone: a domain-only match would turn another publisher's keyless record
    // into a silent skip when embedding is refused.
    private static bool IsMine(Record record, string domain, string selector, byte[] pub) =>
        record.Domain == domain && record.Selector == selector && B.Eq(record.PublicKey, pub);

    private static bool HasMine(List<VerifiedLine> records, string domain, string selector, byte[] pub) =>
        records.Any(r => IsMine(r.Record, domain, selector, pub));

    internal static bool IsLink(FileSystemInfo info)
    {
        // Any error while inspecting the entry counts as a link, so a path that cannot be examined
        // is never read or written.
        try
        {
            if (info.LinkTarget is not null) return true;
            if (!OperatingSystem.IsWindows())
            {
                var attributes = info.Attributes;
                // (FileAttributes)(-1) has every bit set, so it is excluded; otherwise HasFlag
                // would always report a reparse point.
                if (attributes != (FileAttributes)(-1) && attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
            }
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
        return false;
    }

    // Every signable file, relative paths split on separators,
    // symlinks neither read nor followed, dot directories skipped.
    private static List<(string Path, string[] Parts)> WalkFiles(string root)
    {
        var files = new List<(string Path, string[] Parts)>();
        var rootInfo = new DirectoryInfo(root);
        // A linked root yields no files at all.
        if (IsLink(rootInfo)) return files;
        var pending = new Stack<DirectoryInfo>();
        pending.Push(rootInfo);
        // Skipping no attributes makes hidden and system entries enumerable. Not ignoring
        // inaccessible entries makes an unreadable directory throw instead of silently dropping
        // its files.
        var options = new EnumerationOptions { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false };
        while (pending.Count > 0)
        {
            foreach (var entry in pending.Pop().EnumerateFileSystemInfos("*", options))
            {
                // Links are rejected before the type switch, so a linked directory is never pushed
                // and never descended into.
                if (IsLink(entry)) continue;
                switch (entry)
                {
                    case DirectoryInfo dir:
                        if (!dir.Name.StartsWith('.')) pending.Push(dir);
                        break;
                    case FileInfo file:
                        // Splitting on both separator characters gives the same parts whichever
                        // separator the path uses.
                        var parts = Path.GetRelativePath(root, file.FullName).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        files.Add((file.FullName, parts));
                        break;
                }
            }
        }
        // Stack traversal order is arbitrary, so the list is sorted to give a stable signing
        // order.
        files.Sort((x, y) => ComparePaths(x.Parts, y.Parts));
        return files;
    }

    private static byte[]? ReadOptional(string path)
    {
        // A linked sidecar is treated as absent.
        if (IsLink(new FileInfo(path))) return null;
        FileStream stream;
        try { stream = File.OpenRead(path); }
        catch (FileNotFoundException) { return null; }
        using (stream)
        {
            // Read at most one octet past the limit.
            var limited = new byte[(int)Math.Min(stream.Length, Core.MaxData + 1)];
            var readCount = stream.ReadAtLeast(limited, limited.Length, false);
            // If the file is shorter than its reported length, only the octets actually read are
            // returned.
            return readCount == limited.Length ? limited : limited[..readCount];
        }
    }

    /// <summary>
    /// Existing raw lines are joined, then the new line is added with its terminating LF.
    /// </summary>
    private static byte[] Lines(List<VerifiedLine> lines, byte[] line) =>
        B.Cat(Core.JoinLines(lines.Select(x => x.Raw)), line, LF);

    /// <summary>
    /// Paths compare part by part. When one path is a prefix of the other, the shorter sorts first:
    /// ["a","b"] against ["a","b","c"] gives 2.CompareTo(3), which is -1.
    /// </summary>
    private static int ComparePaths(string[] a, string[] b)
    {
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var c = string.CompareOrdinal(Norm(a[i]), Norm(b[i]));
            if (c != 0) return c;
        }
        return a.Length.CompareTo(b.Length);
    }

    /// <summary>
    /// Folds case only on Windows, matching its case-insensitive file names.
    /// </summary>
    private static string Norm(string s) => OperatingSystem.IsWindows() ? s.ToLowerInvariant() : s;

    public static IReadOnlyList<string> Sign(string folder, PrivateKey key, string domain, string selector,
        bool embedFiles, long now, bool deterministic, Action<string>? warn)
    {
        ArgumentNullException.ThrowIfNull(folder); ArgumentNullException.ThrowIfNull(key);
        if (!Directory.Exists(folder)) throw new AltevioException(folder + " is not a folder");
        // Refused before any file is read or written.
        if (deterministic) throw new AltevioUnsupportedException("Deterministic ML-DSA signing is not available in .NET (System.Security.Cryptography.MLDsa signs hedged only)");
        Core.Owner(domain, selector);
        // Without a callback, warnings go to standard error.
        warn ??= m => Console.Error.WriteLine("warning: " + m);
        // The binding label for every sidecar line; embedded lines use the binding reported by
        // extraction.
        const string binding = "detached";

        var pub = key.PublicKey;
        var changed = new List<string>();
        foreach (var (path, parts) in WalkFiles(Path.GetFullPath(folder)))
        {
            // A sidecar or container is never treated as a file to sign.
            if (Embed.Suffix(Path.GetFileName(path)) == ".altevio") continue; // a container; never self-sign
            // Dot files are filtered here, since the walk prunes only dot directories.
            if (parts.Any(p => p.StartsWith('.')) || IsLink(new FileInfo(path))) continue;

            var target = Path.GetFileName(path);
            var sidecar = path + ".altevio";
            if (IsLink(new FileInfo(sidecar)))
            {
                warn(path + ": sidecar " + target + ".altevio is a symbolic link; skipping");
                continue;
            }

            var content = File.ReadAllBytes(path);
            var existing = ReadOptional(sidecar);
            var digest = SHA512.HashData(content);
            var sidecarRecords = CurrentRecords(existing, digest, binding);

            // The embedded view: the same records carried inside the file
            // itself. Nothing is re-signed to move between the two surfaces.
            string? embedNote = null;
            ExtractedRaw? embedded;
            // A format the embedder cannot handle keeps its message for the later warning and
            // falls back to the sidecar.
            try { embedded = Embed.Extract(content, target); }
            catch (AltevioFormatException ex) { embedded = null; embedNote = ex.Message; }
            // Embedded records sign the hash of the content returned by extraction, not the hash
            // of the raw file bytes.
            var fileDigest = embedded is null ? null : SHA512.HashData(embedded.Content);
            List<VerifiedLine> embeddedRecords = embedded is null ? new List<VerifiedLine>() : CurrentRecords(embedded.Payload, fileDigest!, embedded.Binding);

            if (HasMine(embeddedRecords, domain, selector, pub)) continue; // the file already carries us

            // --embed moves our line out of the sidecar into a self-contained
            // file. An embedded file a second signer has relied on is left as
            // it is; the sidecar line is written instead.
            if (embedFiles && embedded is not null)
            {
                // Rewriting the file changes its bytes and digest, which would break any sidecar
                // record that is not ours.
                if (sidecarRecords.Any(x => !IsMine(x.Record, domain, selector, pub)))
                {
                    embedded = null;
                    embedNote = target + ".altevio holds other signers' signatures, which embedding would invalidate by changing the file";
                }
                else
                {
                    var embeddedLine = Core.SignLine(fileDigest!, key, domain, selector, now, null, embedded.Binding, deterministic);
                    byte[]? rewritten = null;
                    // A rewrite failure leaves rewritten null, so the sidecar path below is used
                    // instead.
                    try { rewritten = Embed.Rewrite(content, target, embedded, Lines(embeddedRecords, embeddedLine)); }
                    catch (AltevioFormatException ex) { embedNote = ex.Message; }
                    if (rewritten is not null)
                    {
                        // Never follow a link placed at the path after the read.
                        if (IsLink(new FileInfo(path))) continue;
                        File.WriteAllBytes(path, rewritten);
                        // Our line now lives inside the file, so an existing sidecar is removed
                        // unless it has become a link.
                        if (existing is not null && !IsLink(new FileInfo(sidecar))) File.Delete(sidecar);
                        changed.Add(path);
                        continue;
                    }
                }
            }

            if (HasMine(sidecarRecords, domain, selector, pub)) continue;
            // Warns only when embedding was asked for and could not be done.
            if (embedFiles && embedNote is not null) warn($"{path}: {embedNote}; signing in {target}.altevio instead");

            var line = Core.SignLine(digest, key, domain, selector, now, null, binding, deterministic);
            byte[] payload = Lines(sidecarRecords, line);
            // Re-parses the combined payload, so an invalid result raises an error naming the
            // sidecar instead of being written.
            try { Core.SplitSidecar(payload); }
            catch (AltevioFormatException ex) { throw new AltevioFormatException(sidecar + ": " + ex.Message, ex); }
            // The link check is repeated just before writing, in case a link was placed at the
            // sidecar path after it was read.
            if (!IsLink(new FileInfo(sidecar)))
            {
                File.WriteAllBytes(sidecar, payload);
                changed.Add(sidecar);
            }
        }
        return changed;
    }

    /// <summary>
    /// Keeps each record's original bytes so existing lines are written back exactly as they were.
    /// </summary>
    private sealed record VerifiedLine(byte[] Raw, Record Record);
}
