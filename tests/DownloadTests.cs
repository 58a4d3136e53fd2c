using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IxneMex.Tests
{
    public class DownloadTests
    {
        static string Zip(string path, params (string Name, int Mode)[] entries)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var (name, mode) in entries)
                {
                    var entry = zip.CreateEntry(name);
                    // The Unix mode goes in the high 16 bits: 0x81A4 is a regular file rw-r--r--,
                    // 0x81ED is rwxr-xr-x, and 0xA1FF is a symbolic link.
                    entry.ExternalAttributes = mode << 16;
                    using (var writer = new StreamWriter(entry.Open())) writer.Write("helper " + name);
                }
            return path;
        }

        [Fact]
        public void ExtractTakesOnlyTheRootExecutable()
        {
            using (var box = new Sandbox())
            {
                var target = Path.Combine(box.Root, "helper");
                var archive = Zip(Path.Combine(box.Root, "good.zip"), ("docs/readme.txt", 0x81A4), ("alretia.exe", 0x81ED));
                Assert.Equal("helper alretia.exe", File.ReadAllText(PackageTools.ExtractVerifiedZip(archive, target, "alretia.exe")));
                // docs/readme.txt is not extracted; only the named root exe is.
                Assert.Equal(new[] { Path.Combine(target, "alretia.exe") }, Directory.GetFiles(target));
                // Extracting again over an existing exe throws rather than overwriting it.
                Assert.Throws<IOException>(() => PackageTools.ExtractVerifiedZip(archive, target, "alretia.exe"));
            }
        }

        [Fact]
        public void ExtractRefusesUnsafeArchives()
        {
            using (var box = new Sandbox())
            {
                var target = Path.Combine(box.Root, "helper");
                Func<string, (string, int)[], string> refusal = (name, entries) =>
                    Assert.Throws<InvalidDataException>(() => PackageTools.ExtractVerifiedZip(Zip(Path.Combine(box.Root, name), entries), target, "alretia.exe")).Message;
                Assert.Equal("Unsafe archive path.", refusal("up.zip", new[] { ("../alretia.exe", 0x81ED) }));
                Assert.Equal("Archive link is not allowed.", refusal("link.zip", new[] { ("alretia.exe", 0xA1FF) }));
                // Names that differ only in case count as duplicates.
                Assert.Equal("Ambiguous executable.", refusal("twice.zip", new[] { ("alretia.exe", 0x81ED), ("ALRETIA.EXE", 0x81ED) }));
                // The exe must sit at the archive root; a nested copy does not count.
                Assert.Equal("Required root executable missing.", refusal("nested.zip", new[] { ("bin/alretia.exe", 0x81ED) }));
                // No refused archive writes any file into the target.
                Assert.Empty(Directory.GetFiles(target));
            }
        }

        static Payload Pinned(byte[] bytes, string url = "https://github.com/owner/tool/releases/download/v1/tool.zip")
        {
            using (var sha = SHA256.Create())
                return new Payload { Url = url, FileName = "tool.zip", MaxBytes = 1024, Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") };
        }

        [Fact]
        public async Task DownloaderReusesOnlyAPinnedFileAndTrustedHosts()
        {
            using (var box = new Sandbox())
            {
                var bytes = Encoding.UTF8.GetBytes("pinned payload");
                var file = box.Write(Path.Combine(box.Root, "downloads", "tool.zip"), "pinned payload");
                var progress = new Recorder<int>();
                // A file already present with the pinned hash is returned as is.
                Assert.Equal(file, await PayloadDownloader.DownloadAsync(Pinned(bytes), Path.GetDirectoryName(file), progress, CancellationToken.None));
                var changed = await Assert.ThrowsAsync<InvalidDataException>(() => PayloadDownloader.DownloadAsync(Pinned(Encoding.UTF8.GetBytes("other")), Path.GetDirectoryName(file), null, CancellationToken.None));
                Assert.Equal("Existing payload does not match pin.", changed.Message);
                // A hash mismatch leaves the existing file untouched.
                Assert.Equal("pinned payload", File.ReadAllText(file));
                var untrusted = await Assert.ThrowsAsync<InvalidDataException>(() => PayloadDownloader.DownloadAsync(Pinned(bytes, "https://downloads.example.com/tool.zip"), Path.Combine(box.Root, "other"), null, CancellationToken.None));
                Assert.Equal("Untrusted payload URL.", untrusted.Message);
                // An untrusted URL is refused before the download folder is even created.
                Assert.False(Directory.Exists(Path.Combine(box.Root, "other")));
            }
        }
    }
}
