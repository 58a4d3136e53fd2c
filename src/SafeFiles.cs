using System;
using System.IO;

namespace IxneMex
{
    /// <summary>
    /// File checks shared by the downloader, the package tools, LocalMcp and ExistingModelPatch.
    /// </summary>
    public static class SafeFiles
    {
        /// <summary>
        /// Every existing ancestor up to the root is checked, not just the leaf, because a link
        /// anywhere on the path would redirect the writes.
        /// </summary>
        public static void NoLinks(string path)
        {
            for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("UNSAFE_PATH");
        }
        /// <summary>
        /// Both separators are refused whatever the OS, so a name never leaves its folder.
        /// </summary>
        public static void Name(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0)
                throw new InvalidDataException("Unsafe file name.");
        }
        public static void Prepare(string directory)
        {
            Directory.CreateDirectory(directory);
            NoLinks(directory);
        }
        public static void Delete(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }
        /// <summary>
        /// Gives target the ACL of source. Only Windows has file ACLs; elsewhere (Mono) there is
        /// nothing to copy.
        /// </summary>
        internal static void CopyAccessControl(string source, string target)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) File.SetAccessControl(target, File.GetAccessControl(source));
        }
    }
}
