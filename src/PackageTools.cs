/*
 * Checks a file against a hex SHA-256 digest and extracts one named root-level entry from a zip
 * archive after screening every entry in it. ValidHash gates VerifySha256 and is also called by
 * PayloadDownloader. ExtractVerifiedZip copies the chosen entry into a randomly named temporary
 * file in the target directory. That file is moved into place only after the copy is complete, and
 * the finally block hands the temporary path to SafeFiles.Delete on every exit.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace IxneMex
{
    public static class PackageTools
    {
        /// <summary>
        /// Accepts exactly 64 hex digits of either case, which is 32 bytes; null or any other
        /// length gives false.
        /// </summary>
        internal static bool ValidHash(string hash) { if (hash == null || hash.Length != 64) return false; foreach (var c in hash) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false; return true; }
        public static bool VerifySha256(string path, string hash)
        {
            if (!ValidHash(hash)) return false;
            // All 32 bytes are folded into one value by OR-ing their XORs, so the loop always runs
            // to the end rather than stopping at the first mismatch; for example, byte 0x3F
            // against the text "3f" adds 0.
            using (var input = File.OpenRead(path)) using (var algorithm = SHA256.Create()) { var actual = algorithm.ComputeHash(input); int difference = 0; for (int i = 0; i < actual.Length; i++) difference |= actual[i] ^ Convert.ToByte(hash.Substring(i * 2, 2), 16); return difference == 0; }
        }

        public static string ExtractVerifiedZip(string archive, string directory, string name)
        {
            SafeFiles.Name(name); SafeFiles.Prepare(directory);
            var target = Path.Combine(directory, name); var temporary = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".partial");
            // An existing target is refused rather than overwritten.
            if (File.Exists(target)) throw new IOException("Extraction target already exists.");
            try
            {
                using (var zip = ZipFile.OpenRead(archive))
                {
                    ZipArchiveEntry match = null; long declared = 0;
                    if (zip.Entries.Count > 1024) throw new InvalidDataException("Too many archive entries.");
                    foreach (var e in zip.Entries)
                    {
                        var full = e.FullName; if (string.IsNullOrEmpty(full) || full.StartsWith("/") || full.IndexOf('\\') >= 0 || full.IndexOf(':') >= 0 || full.IndexOf('\0') >= 0) throw new InvalidDataException("Unsafe archive path.");
                        var safeFull = full.TrimEnd('/'); foreach (var part in safeFull.Split('/')) { SafeFiles.Name(part); if (part == ".." || part == ".") throw new InvalidDataException("Unsafe archive path."); }
                        // The upper 16 bits hold a Unix mode whose type bits are 0x8000 for a
                        // file, 0x4000 for a directory or 0 when unset, so any other type, such as
                        // 0xA000, is rejected; low bit 0x400 marks a Windows reparse point.
                        var mode = (e.ExternalAttributes >> 16) & 0xF000; if (mode != 0 && mode != 0x8000 && mode != 0x4000) throw new InvalidDataException("Archive link is not allowed."); if ((e.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Archive reparse point.");
                        // Entries over 256 MiB fail, and entries over 1 MiB need a compression
                        // ratio of at most 200; for example, 10 MiB from 40 KiB gives 256 and is
                        // rejected.
                        if (e.Length > 268435456L || (e.Length > 1048576L && (e.CompressedLength == 0 || e.Length / e.CompressedLength > 200L))) throw new InvalidDataException("Archive size limit exceeded.");
                        // The sum is checked for overflow, and the total across all entries is
                        // capped at 512 MiB.
                        declared = checked(declared + e.Length); if (declared > 536870912L) throw new InvalidDataException("Archive too large.");
                        // The comparison runs against the full path, so only a root-level entry
                        // can match; a second match or a directory match is refused.
                        if (full.Equals(name, StringComparison.OrdinalIgnoreCase)) { if (match != null || full.EndsWith("/") || mode == 0x4000) throw new InvalidDataException("Ambiguous executable."); match = e; }
                    }
                    if (match == null || match.Length == 0) throw new InvalidDataException("Required root executable missing.");
                    // The loop counts bytes itself instead of trusting the declared Length,
                    // stopping as soon as the stream yields more, and the total must equal Length
                    // exactly; Flush(true) also flushes to disk.
                    using (var input = match.Open()) using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { var buffer = new byte[81920]; long copied = 0; int count; while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { copied += count; if (copied > match.Length || copied > 268435456L) throw new InvalidDataException("Invalid entry size."); output.Write(buffer, 0, count); } if (copied != match.Length) throw new InvalidDataException("Incomplete entry."); output.Flush(true); }
                }
                SafeFiles.NoLinks(directory); File.Move(temporary, target); return target;
            }
            finally { SafeFiles.Delete(temporary); }
        }
    }
}
