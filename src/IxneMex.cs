/*
 * Installs skill files from a bundle into a per-user configuration folder and keeps a JSON catalog
 * of the installed skills, files and workspace folders. It also maintains one marker-delimited
 * section in that folder's AGENTS.md that lists them. InstallCore checks paths, the stored
 * catalog, the bundle and the files already on disk before it writes anything. It then creates
 * only the missing files and commits AGENTS.md and the catalog through WriteSnapshot in a
 * pending-then-final order, so a later run can still recognise the section if an earlier run
 * stopped between those writes. The remaining classes build a helper process environment, read the
 * JSON results of setup and status commands, parse icon strings and client names, and compare a
 * profile file's requested path with the path the OS reports for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace IxneMex
{
    public static class GlobalSkills
    {
        /// <summary>
        /// Begin and End delimit the generated section in AGENTS.md. InstallCore accepts a file
        /// that has neither marker or exactly one of each, with End after Begin.
        /// </summary>
        public const string Begin = "<!-- alretia-global-awareness:begin -->";
        public const string End = "<!-- alretia-global-awareness:end -->";
        /// <summary>
        /// File name of the catalog inside the configuration folder. It holds a serialized Catalog.
        /// </summary>
        const string StateFile = ".alretia-global-skills.json";
        /// <summary>
        /// Uses XDG_CONFIG_HOME when it is set and not blank, otherwise the user profile's
        /// ".config" folder, and appends "opencode". For example, with the variable unset and
        /// profile C:\Users\a, the result is C:\Users\a\.config\opencode.
        /// </summary>
        public static string ConfigDirectory()
        {
            string configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            return Path.Combine(string.IsNullOrWhiteSpace(configHome) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config") : configHome, "opencode");
        }
        /// <summary>
        /// Collects every embedded resource under the "AlretiaToolkit/common/" prefix, keyed by its
        /// name with the prefix removed, and installs them with no id or workspace. As a result, no
        /// workspace entry is recorded. The dictionary ignores case, so two resource names that
        /// differ only in case make Add throw.
        /// </summary>
        public static void ApplyCommon(string config)
        {
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (string name in assembly.GetManifestResourceNames())
                if (name.StartsWith("AlretiaToolkit/common/", StringComparison.Ordinal))
                    using (Stream input = assembly.GetManifestResourceStream(name))
                    using (MemoryStream raw = new MemoryStream())
                    {
                        input.CopyTo(raw);
                        files.Add(name.Substring("AlretiaToolkit/common/".Length), raw.ToArray());
                    }
            // InstallCore only uses keys that start with ".opencode/skills/", so any other
            // collected resource is ignored there.
            Install(null, null, files, config);
        }
        /// <summary>
        /// Accepts only absolute local paths. UNC paths are rejected, as is a drive-relative root
        /// like "C:" on Windows, whose root is shorter than 3 characters. The whole existing ancestor chain is
        /// walked, and any reparse point (symlink or junction) anywhere above the path is rejected.
        /// </summary>
        static void Safe(string path)
        {
            if (!Path.IsPathRooted(path) || path.Replace('/', '\\').StartsWith(@"\\", StringComparison.Ordinal) || Path.DirectorySeparatorChar == '\\' && Path.GetPathRoot(path).Length < 3)
                throw new InvalidOperationException("Нужен абсолютный локальный путь.");
            string current = Path.GetFullPath(path);
            // The loop checks the full path itself and then each ancestor up to the root, where
            // GetDirectoryName returns null. Components that do not exist yet are skipped, which
            // lets a path to a new file pass.
            while (!string.IsNullOrEmpty(current))
            {
                if (File.Exists(current) || Directory.Exists(current))
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException("Глобальная папка содержит ссылку.");
                current = Path.GetDirectoryName(current);
            }
        }
        /// <summary>
        /// Validates a skill path taken from a bundle or the catalog and returns it with the
        /// platform separator. For example, "skills/a/SKILL.md" becomes "skills\a\SKILL.md" on
        /// Windows. Any colon is rejected, which also blocks drive and stream forms. Each segment
        /// is checked on its own: "skills//a" fails on the empty segment, and "skills/nul.txt"
        /// fails because its stem is NUL.
        /// </summary>
        static string Relative(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.IndexOf(':') >= 0)
                throw new InvalidOperationException("Недопустимый путь навыка.");
            string[] parts = path.Replace('\\', '/').Split('/');
            foreach (string part in parts)
            {
                // The stem is the text before the first dot, upper-cased, so "com1.md" and "Com1"
                // both match the device-name pattern.
                string stem = part.Split('.')[0].ToUpperInvariant();
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")
                    || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || stem == "CON" || stem == "PRN"
                    || stem == "AUX" || stem == "NUL" || Regex.IsMatch(stem, "^(COM|LPT)[0-9]$"))
                    throw new InvalidOperationException("Недопустимый путь навыка.");
            }
            return path.Replace('/', Path.DirectorySeparatorChar);
        }
        /// <summary>
        /// Prepares a folder path for an inline code span in the section. Line breaks become spaces
        /// so each list entry stays on one line, and backticks become apostrophes so the span
        /// cannot close early. Angle brackets are escaped, so a path cannot spell the Begin or End
        /// marker and break the single-block check.
        /// </summary>
        static string Display(string value)
        {
            return value.Replace("\r", " ").Replace("\n", " ").Replace("`", "'").Replace("<", "&lt;").Replace(">", "&gt;");
        }
        public static void Install(string id, string workspace, Dictionary<string, byte[]> files, string config)
        {
            InstallCore(id, workspace, files, config, null);
        }
        /// <summary>
        /// Runs in three phases: validate the inputs and the stored catalog, check every bundle
        /// file against the disk without writing, then write files, AGENTS.md and the catalog. A
        /// null id installs skills without recording a workspace. afterAgents runs after AGENTS.md
        /// is written and before the final catalog write.
        /// </summary>
        internal static void InstallCore(string id, string workspace, Dictionary<string, byte[]> files, string config, Action afterAgents)
        {
            // The id must appear in ProfilePack.Ids. The same array orders the workspace list in
            // the generated section.
            if (id != null && Array.IndexOf(ProfilePack.Ids, id) < 0) throw new InvalidOperationException("Неизвестное направление.");
            // Safe runs before GetFullPath because Safe itself rejects relative input.
            Safe(config); config = Path.GetFullPath(config);
            if (id != null)
            {
                Safe(workspace); workspace = Path.GetFullPath(workspace);
            }
            string catalog = Path.Combine(config, StateFile);
            // The catalog and AGENTS.md paths are checked too, so a link at either file name stops
            // the install.
            string agents = Path.Combine(config, "AGENTS.md"); Safe(catalog); Safe(agents);
            var serializer = new JavaScriptSerializer();
            var state = new Catalog { Version = 1, Workspaces = new Dictionary<string, List<string>>(), Skills = new List<string>(), InstalledFiles = new List<string>() };
            // The raw catalog bytes are kept as the expected content for the later WriteSnapshot
            // calls, which refuse to write if the file changed in the meantime.
            byte[] original = File.Exists(catalog) ? File.ReadAllBytes(catalog) : null;
            if (original != null)
            {
                // The strict UTF-8 decoder throws on invalid bytes. Any decoding or parsing
                // failure is reported as a corrupted catalog.
                try { state = serializer.Deserialize<Catalog>(new UTF8Encoding(false, true).GetString(original)); }
                catch { throw new InvalidOperationException("Каталог глобальных навыков повреждён."); }
                // A stored catalog always has at least one of the two sections set. The first
                // write below sets PendingSection to the new block, and the final write sets
                // PreviousSection to it. A catalog with both empty therefore cannot come from this
                // code.
                if (state == null || state.Version != 1 || state.Workspaces == null || state.Skills == null || state.InstalledFiles == null || string.IsNullOrEmpty(state.PreviousSection) && string.IsNullOrEmpty(state.PendingSection)) throw new InvalidOperationException("Каталог глобальных навыков повреждён.");
                // A pending block must have the same shape as the one built below: Begin followed
                // by a newline at the start, and End at the end.
                if (state.PendingSection != null && (!state.PendingSection.StartsWith(Begin + "\n", StringComparison.Ordinal) || !state.PendingSection.EndsWith(End, StringComparison.Ordinal))) throw new InvalidOperationException("Незавершённая запись каталога повреждена.");
                foreach (KeyValuePair<string, List<string>> item in state.Workspaces)
                {
                    if (Array.IndexOf(ProfilePack.Ids, item.Key) < 0 || item.Value == null) throw new InvalidOperationException("Каталог направлений повреждён.");
                    foreach (string value in item.Value) if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) throw new InvalidOperationException("Каталог направлений повреждён.");
                }
                // Skill names must be single segments, so Relative may not introduce a separator.
                foreach (string name in state.Skills) if (Relative(name).IndexOf(Path.DirectorySeparatorChar) >= 0) throw new InvalidOperationException("Каталог навыков повреждён.");
                // Recorded files must lie under "skills" plus a separator. The comparison is
                // ordinal, so the folder name's case matters.
                foreach (string relative in state.InstalledFiles) if (!Relative(relative).StartsWith("skills" + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidOperationException("Каталог файлов навыков повреждён.");
            }
            var exact = new Dictionary<string, byte[]>();
            // Keys are compared without case, so two bundle paths that differ only in case count
            // as duplicates. Sorting gives a fixed order for checks and writes.
            var bundlePaths = new SortedDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, byte[]> entry in files)
            {
                string slash = entry.Key.Replace('\\', '/');
                // Entries outside ".opencode/skills/" are skipped silently. The prefix test is
                // case-sensitive.
                if (!slash.StartsWith(".opencode/skills/", StringComparison.Ordinal)) continue;
                // Removing ".opencode/" leaves keys that start with "skills", the same form the
                // catalog stores.
                string relative = Relative(slash.Substring(".opencode/".Length));
                if (relative.Split(Path.DirectorySeparatorChar).Length < 3) throw new InvalidOperationException("Неполный путь навыка.");
                if (bundlePaths.ContainsKey(relative)) throw new InvalidOperationException("Повторяющийся путь навыка.");
                bundlePaths.Add(relative, entry.Value);
            }
            if (bundlePaths.Count == 0) throw new InvalidOperationException("Пакет не содержит навыков.");
            // Each skill recorded earlier must still have its SKILL.md on disk or get it from this
            // bundle. Otherwise the install stops before any write.
            foreach (string name in state.Skills)
            {
                string document = Path.Combine("skills", name, "SKILL.md");
                string documentPath = Path.Combine(config, document); Safe(documentPath);
                if (!File.Exists(documentPath) && !bundlePaths.ContainsKey(document))
                    throw new InvalidOperationException("Ранее установленный навык отсутствует: " + name + ". Повторите установку его направления.");
            }
            // The same rule applies to every recorded file: it must exist on disk or come from
            // this bundle.
            foreach (string previousRelative in state.InstalledFiles)
            {
                string previousPath = Path.Combine(config, Relative(previousRelative)); Safe(previousPath);
                if (!File.Exists(previousPath) && !bundlePaths.ContainsKey(previousRelative))
                    throw new InvalidOperationException("Ресурс навыка отсутствует: " + previousPath + ". Повторите установку его направления.");
            }
            foreach (KeyValuePair<string, byte[]> entry in bundlePaths)
            {
                // No bundle path may be an ancestor of another. For "skills\a\b" and
                // "skills\a\b\c", the second one's parent "skills\a\b" is a key, so the install
                // throws.
                for (string parent = Path.GetDirectoryName(entry.Key); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
                    if (bundlePaths.ContainsKey(parent)) throw new InvalidOperationException("Пути навыков пересекаются.");
                string destination = Path.Combine(config, entry.Key);
                Safe(destination);
                // A file on disk at any ancestor of the destination would block the directory
                // creation later, so it is reported now.
                for (string parent = Path.GetDirectoryName(destination); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
                    if (File.Exists(parent)) throw new InvalidOperationException("Файл мешает установке навыка: " + parent);
                if (Directory.Exists(destination)) throw new InvalidOperationException("Папка мешает установке навыка: " + destination);
                // An existing file with identical bytes is accepted and left untouched, because
                // the write loop skips existing files. Comparing the Base64 strings is equivalent
                // to comparing the bytes.
                if (File.Exists(destination) && Convert.ToBase64String(File.ReadAllBytes(destination)) != Convert.ToBase64String(entry.Value))
                {
                    byte[] currentBytes = File.ReadAllBytes(destination);
                    // The current bytes are stored as the expected content, so UpgradeVideo can
                    // detect a change that happens between this check and the replacement.
                    if (entry.Key == Path.Combine("skills", "alretia-video-edit", "SKILL.md") && state.InstalledFiles.Contains(entry.Key) && KnownVideo(currentBytes))
                        exact.Add(entry.Key, currentBytes);
                    // Installation is normally non-destructive. Only an exact, unambiguous replacement of the known pre-templates video skill is upgraded; modified content is kept.
                    else throw new InvalidOperationException("Навык изменён пользователем или другим пакетом: " + destination + ". Файл сохранён.");
                }
                // Index 1 is the skill folder, because every key starts with "skills".
                string skillName = entry.Key.Split(Path.DirectorySeparatorChar)[1];
                string documentRelative = Path.Combine("skills", skillName, "SKILL.md");
                // Every skill folder that supplies files must also supply its SKILL.md in the same
                // bundle.
                if (!bundlePaths.ContainsKey(documentRelative)) throw new InvalidOperationException("Отсутствует SKILL.md: " + skillName);
                if (!state.Skills.Contains(skillName)) state.Skills.Add(skillName);
                if (!state.InstalledFiles.Contains(entry.Key)) state.InstalledFiles.Add(entry.Key);
            }
            if (id != null)
            {
                List<string> folders;
                if (!state.Workspaces.TryGetValue(id, out folders)) { folders = new List<string>(); state.Workspaces.Add(id, folders); }
                // A workspace is added once per id. Paths that differ only in case count as the
                // same folder.
                if (!folders.Exists(p => string.Equals(p, workspace, StringComparison.OrdinalIgnoreCase))) folders.Add(workspace);
            }
            // Ordinal sorting makes the section and the catalog depend only on the set of names.
            // An unchanged set therefore gives an identical section, which allows the skip in the
            // pending step below.
            state.Skills.Sort(StringComparer.Ordinal); state.InstalledFiles.Sort(StringComparer.Ordinal);
            string existing = ""; byte[] originalAgents = null;
            try
            {
                // AGENTS.md is decoded strictly as UTF-8, and invalid bytes abort the run before
                // anything is written. When the file is absent, existing stays empty and
                // originalAgents stays null, so WriteSnapshot later expects no file.
                if (File.Exists(agents)) { originalAgents = File.ReadAllBytes(agents); existing = new UTF8Encoding(false, true).GetString(originalAgents); }
            }
            catch (DecoderFallbackException) { throw new InvalidOperationException("AGENTS.md должен быть UTF-8; исходный файл сохранён."); }
            int begin = existing.IndexOf(Begin, StringComparison.Ordinal), end = existing.IndexOf(End, StringComparison.Ordinal);
            // The markers must be absent together, or present once each with End after Begin. For
            // example, Begin at index 10 and End at index 5 is an error, and so is a second Begin
            // anywhere after the first.
            if ((begin < 0) != (end < 0) || (begin >= 0 && (end < begin || existing.IndexOf(Begin, begin + Begin.Length, StringComparison.Ordinal) >= 0
                || existing.IndexOf(End, end + End.Length, StringComparison.Ordinal) >= 0)))
                throw new InvalidOperationException("Маркеры Провода в AGENTS.md повреждены или повторяются.");
            // The block runs from Begin through the end of End. It is null when AGENTS.md has no
            // markers.
            string current = begin < 0 ? null : existing.Substring(begin, end + End.Length - begin);
            // The block on disk must be the last committed one, or the pending one left by an
            // interrupted run. On a first install both are null, so a file without markers passes.
            // If markers exist but no catalog does, the run stops.
            if (!string.Equals(current, state.PreviousSection, StringComparison.Ordinal))
            {
                if (state.PendingSection == null || !string.Equals(current, state.PendingSection, StringComparison.Ordinal)) throw new InvalidOperationException("Блок Провода в AGENTS.md изменён или удалён пользователем. Файл сохранён.");
            }
            StringBuilder section = new StringBuilder(Begin + "\n## Установленные возможности Провода\n");
            section.Append("Эти навыки доступны глобально в любой рабочей папке. Перед подходящей задачей прочитай соответствующий SKILL.md и его ресурсы в глобальной папке skills.\n");
            section.Append("Навыки: " + string.Join(", ", state.Skills.ToArray()) + ".\nНаправления и рабочие папки:\n");
            foreach (string item in ProfilePack.Ids)
            {
                List<string> folders;
                // The label is taken from ProfilePack.Labels at the same index as the id in
                // ProfilePack.Ids.
                if (state.Workspaces.TryGetValue(item, out folders)) foreach (string value in folders) section.Append("- " + ProfilePack.Labels[Array.IndexOf(ProfilePack.Ids, item)] + ": `" + Display(value) + "`\n");
            }
            section.Append("Ресурсы внутри навыка разрешай относительно его глобальной папки. Проектные сценарии, шаблоны и исходники (включая видео) ищи в указанной рабочей папке направления, а не в текущем случайном проекте.\n");
            section.Append("На вопросы о видео, монтаже и генерации сначала прочитай установленные alretia-video-director, alretia-video-edit и alretia-video-generate. Локальный монтаж и генерация — разные возможности. Глобальный alretia-video-edit содержит собственные scripts/ и templates/: путь к ним идёт от его SKILL.md; рабочая папка задаётся отдельно.\n");
            section.Append("Для заявления о доступной генерации нужна успешная initialize и tools/list в текущей сессии вне мастерской. Пустой каталог ресурсов не доказывает отсутствие tools. При needs authentication честно сообщи, что вход MCP не подтверждён; не запускай auth или замену конфигурации без отдельного выбора пользователя. Локальный MCP мастерской и глобальный remote могут иметь разные статусы.\n");
            section.Append("Перед работой через MCP сначала проверь текущий каталог инструментов и их описания. Используй только реально доступные инструменты; не выдумывай возможности. Наличие конфигурации не подтверждает подключение MCP. Платные вызовы допустимы только в явно разрешённых пользователем пределах задачи; установка не разрешает платные пробы.\n");
            section.Append(End);
            // Without markers, the section is appended after a separating newline when the file
            // does not already end in one. For example, "abc" becomes "abc\n" + section + "\n".
            // With markers, only the old block is replaced and the surrounding text is kept.
            string updated = begin < 0
                ? existing + (existing.Length > 0 && !existing.EndsWith("\n") ? "\n" : "") + section + "\n"
                : existing.Substring(0, begin) + section + existing.Substring(end + End.Length);
            string versionedSection = section.ToString();
            // These checks repeat late, just before the first write, to catch a directory at
            // either file path or a file where the configuration folder should be.
            if (Directory.Exists(catalog) || Directory.Exists(agents) || File.Exists(config)) throw new InvalidOperationException("Конфликт глобального каталога.");
            Directory.CreateDirectory(config);
            // Files are written before AGENTS.md, so the skills the section names already exist
            // when it appears.
            foreach (var entry in bundlePaths)
            {
                string destination = Path.Combine(config, entry.Key);
                // Existing files were already verified as identical or queued for upgrade, so they
                // are not rewritten.
                if (File.Exists(destination)) continue;
                Safe(destination); Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // CreateNew fails if another process created the file after the checks, instead of
                // overwriting it.
                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    output.Write(entry.Value, 0, entry.Value.Length);
            }
            foreach (KeyValuePair<string, byte[]> entry in exact)
                UpgradeVideo(Path.Combine(config, entry.Key), entry.Value, bundlePaths[entry.Key]);
            // Pending step: the catalog records the block currently on disk as previous and the
            // new block as pending. If the run stops after AGENTS.md is written, the next run
            // still passes the block check above.
            state.PreviousSection = current;
            state.PendingSection = versionedSection;
            byte[] pendingCatalog = new UTF8Encoding(false).GetBytes(serializer.Serialize(state));
            // When the block is already up to date, the pending write is skipped. pendingCatalog
            // then equals the unchanged file, so the final WriteSnapshot's expected content
            // matches what is on disk.
            if (string.Equals(current, versionedSection, StringComparison.Ordinal))
                pendingCatalog = original;
            else
                WriteSnapshot(catalog, pendingCatalog, original, null);
            // WriteSnapshot returns without writing when the new AGENTS.md bytes equal the
            // original ones.
            WriteSnapshot(agents, new UTF8Encoding(false).GetBytes(updated), originalAgents, null);
            if (afterAgents != null) afterAgents();
            // Final step: the new block becomes the committed one, and the pending entry is
            // cleared.
            state.PreviousSection = versionedSection;
            state.PendingSection = null;
            var finalCatalog = new UTF8Encoding(false).GetBytes(serializer.Serialize(state));
            WriteSnapshot(catalog, finalCatalog, pendingCatalog, null);
        }
        /// <summary>
        /// Computes the SHA-256 of the bytes as uppercase hex without dashes and compares it with
        /// two fixed digests.
        /// </summary>
        static bool KnownVideo(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
                return hash == "20E12CEBD99752B03EEC0272F7D247C8B08C05E352B9DF016A56F79BFB78FBD0"
                    || hash == "7E5761AC64D0C0BBD79DE62DC6854F5BE2AF590F1EAB7B94A2C2DFF7BFA6FB4F";
            }
        }
        /// <summary>
        /// Replaces the file at path with bytes, but only while it still holds expected. The new
        /// content is written to a temporary file and flushed to disk first. The original is then
        /// moved aside to backup and checked again, and the temporary file is moved into place.
        /// </summary>
        static void UpgradeVideo(string path, byte[] expected, byte[] bytes)
        {
            Safe(path);
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            string backup = path + ".backup-" + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
                // Copies the ACL of the current file, so the replacement keeps the same
                // permissions where the platform has ACLs.
                SafeFiles.CopyAccessControl(path, temp);
                Safe(path);
                // This re-read catches an edit made after InstallCore compared the file, before
                // the original is moved.
                if (Convert.ToBase64String(File.ReadAllBytes(path)) != Convert.ToBase64String(expected))
                    throw new InvalidOperationException("Навык изменился во время обновления. Файл сохранён.");
                File.Move(path, backup);
                // The moved copy is checked again. If it changed, it is moved back, unless
                // something already occupies the path.
                if (Convert.ToBase64String(File.ReadAllBytes(backup)) != Convert.ToBase64String(expected)) { if (!File.Exists(path)) File.Move(backup, path); throw new InvalidOperationException("Навык изменился во время обновления."); }
                // If the final move fails, the backup is restored when the path is empty, and the
                // exception is rethrown.
                try { File.Move(temp, path); }
                catch { if (!File.Exists(path)) File.Move(backup, path); throw; }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Returns false when either side is null, including when both are. Callers test for the
        /// file's existence separately.
        /// </summary>
        static bool Same(byte[] a, byte[] b)
        {
            return a != null && b != null && Convert.ToBase64String(a) == Convert.ToBase64String(b);
        }
        /// <summary>
        /// Writes bytes to path as a compare-and-swap. A null expected means the file must not
        /// exist; otherwise it must hold exactly expected, checked before writing, again after
        /// beforeCommit, and through the backup left by File.Replace. Any mismatch throws and
        /// leaves the user's file in place.
        /// </summary>
        internal static void WriteSnapshot(string path, byte[] bytes, byte[] expected, Action beforeCommit)
        {
            Safe(path);
            bool exists = File.Exists(path);
            if (exists != (expected != null) || exists && !Same(File.ReadAllBytes(path), expected))
                throw new InvalidOperationException("Настройки изменились во время установки. Пользовательский файл сохранён; повторите только навыки.");
            // Nothing is written when the file already holds the target bytes.
            if (exists && Same(expected, bytes)) return;
            if (exists && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) throw new UnauthorizedAccessException("Настройки доступны только для чтения.");
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string backup = path + ".alretia-backup-" + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // The access control of the current file is copied onto the temporary file
                    // before the content is written.
                    if (exists) SafeFiles.CopyAccessControl(path, temp);
                    output.Write(bytes, 0, bytes.Length); output.Flush(true);
                }
                // beforeCommit runs between writing the temporary file and committing it. The
                // second check below covers any change made while it runs.
                if (beforeCommit != null) beforeCommit();
                Safe(path);
                exists = File.Exists(path);
                if (exists != (expected != null) || exists && !Same(File.ReadAllBytes(path), expected))
                    throw new InvalidOperationException("Настройки изменились во время установки. Пользовательский файл сохранён; повторите только навыки.");
                if (exists)
                {
                    // File.Replace swaps the temporary file in and keeps the previous content at
                    // backup. Checking backup against expected catches a change between the check
                    // and the swap.
                    File.Replace(temp, path, backup, false);
                    if (!Same(File.ReadAllBytes(backup), expected))
                        throw new InvalidOperationException("Настройки изменились во время записи. Исходная версия сохранена в резервном файле; требуется проверка.");
                }
                else File.Move(temp, path);
                // The committed file is read back and must equal bytes exactly.
                Safe(path);
                if (!Same(File.ReadAllBytes(path), bytes))
                    throw new InvalidOperationException("Запись настроек не подтверждена. Исходная версия сохранена в резервном файле.");
            }
            finally { if (File.Exists(temp)) { Safe(temp); File.Delete(temp); } }
        }
        /// <summary>
        /// Serialized catalog. Workspaces maps a profile id to its folders, Skills holds folder
        /// names, InstalledFiles holds paths relative to the configuration folder, PreviousSection
        /// is the last committed AGENTS.md block, and PendingSection is a block that was written
        /// but not yet confirmed.
        /// </summary>
        public sealed class Catalog { public int Version; public Dictionary<string, List<string>> Workspaces; public List<string> Skills; public List<string> InstalledFiles; public string PreviousSection; public string PendingSection; }
    }
    public static class HelperEnvironment
    {
        public static Dictionary<string, string> Create()
        {
            // A new dictionary is built on every call, so callers can change it without affecting
            // each other. PSModulePath is given a null value rather than a string.
            return new Dictionary<string, string>
            {
                { "NO_COLOR", "1" }, { "ALRETIA_TOKEN_STORAGE", "file" }, { "PSModulePath", null }
            };
        }
    }
    public static class IntegrationRules
    {
        static Dictionary<string, object> Parse(string json)
        {
            // Returns null for blank input, input over 262144 characters, malformed JSON, or a
            // top-level value that is not an object, such as an array. RecursionLimit caps nesting
            // at 32 levels.
            if (string.IsNullOrWhiteSpace(json) || json.Length > 262144) return null;
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 32 };
            try { return serializer.DeserializeObject(json) as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
        static bool True(Dictionary<string, object> data, string key)
        {
            object value;
            // Only a JSON boolean true counts. The string "true" or the number 1 does not.
            return data != null && data.TryGetValue(key, out value) && value is bool && (bool)value;
        }
        static string Text(Dictionary<string, object> data, string key)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value)) return null;
            // Returns null when the key is missing or its value is not a string.
            return value as string;
        }
        public static bool SetupSucceeded(int exitCode, string json)
        {
            Dictionary<string, object> data = Parse(json);
            return exitCode == 0 && True(data, "ok") && Text(data, "command") == "setup";
        }
        public static bool StatusConfigured(int exitCode, string json)
        {
            Dictionary<string, object> document = Parse(json);
            // A missing state is accepted; only the value "revoked" rejects the status.
            if (exitCode != 0 || !True(document, "ok") || !True(document, "configured") || Text(document, "command") != "status" || Text(document, "state") == "revoked")
                return false;
            object configurationValue;
            if (!document.TryGetValue("configuration", out configurationValue)) return false;
            object agents; var configuration = configurationValue as Dictionary<string, object>;
            if (configuration == null || !configuration.TryGetValue("agents", out agents)) return false;
            var enumerable = agents as System.Collections.IEnumerable;
            // Deserialized JSON arrays arrive as object arrays. A string is also enumerable, so it
            // is excluded explicitly. For example,
            // {"ok":true,"command":"status","configured":true,"configuration":{"agents":["opencode"]}}
            // returns true.
            if (enumerable == null || agents is string) return false;
            foreach (object value in enumerable) if (value as string == "opencode") return true;
            return false;
        }
        public static string ErrorCode(string json)
        {
            Dictionary<string, object> document = Parse(json);
            object errorValue;
            // Missing or unparsable JSON, or no "error" key, maps to the generic code.
            if (document == null || !document.TryGetValue("error", out errorValue)) return "CONFIGURATION_FAILED";
            Dictionary<string, object> error = errorValue as Dictionary<string, object>;
            // If "error" is not an object, Text receives null and returns null, and the switch
            // falls through to the generic code.
            string code = Text(error, "code");
            // Pass known error codes through; group every other failure into CONFIGURATION_FAILED and never forward an unknown code.
            switch (code)
            {
                case "MANIFEST_FETCH_FAILED": case "MODEL_CATALOG_FETCH_FAILED": case "STATUS_REFRESH_FAILED": case "STATE_DIRECTORY_UNSAFE":
                    return code;
                case "CONFIGURATION_CONFLICT": case "CONFIGURATION_INVALID": case "OAUTH_AUTHORIZATION_FAILED": case "OAUTH_TIMEOUT": case "SETUP_REAUTH_REQUIRED":
                case "NETWORK_ERROR": case "MANIFEST_INVALID": case "OPERATION_LOCKED": case "CREDENTIAL_STORE_FAILED":
                    return code;
                default:
                    return "CONFIGURATION_FAILED";
            }
        }
        public static string ErrorCode(string stdout, string stderr)
        {
            string stderrCode = ErrorCode(stderr);
            // stderr is preferred, and stdout is read only when stderr yields the generic code.
            // For example, unreadable stderr and a stdout carrying NETWORK_ERROR give
            // NETWORK_ERROR.
            return stderrCode == "CONFIGURATION_FAILED" ? ErrorCode(stdout) : stderrCode;
        }
        /// <summary>
        /// Either stream can prove the unconfigured state. ErrorCode is not enough here, because it
        /// maps NOT_CONFIGURED to CONFIGURATION_FAILED.
        /// </summary>
        public static bool StatusUnconfigured(string stdout, string stderr)
        {
            foreach (string json in new[] { stdout, stderr })
            {
                var document = Parse(json);
                if (document == null) continue;
                object errorValue;
                if (document.TryGetValue("error", out errorValue))
                    if (Text(errorValue as Dictionary<string, object>, "code") == "NOT_CONFIGURED") return true;
                object configuredValue;
                // A successful status with configured set to false also counts, unless its state
                // is "revoked".
                if (True(document, "ok") && Text(document, "command") == "status" && document.TryGetValue("configured", out configuredValue)
                    && configuredValue is bool && !(bool)configuredValue && Text(document, "state") != "revoked")
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Extracts an executable path from an icon string in the form "path,index" or a quoted
        /// path. For example, "C:\App\app.exe,0" yields C:\App\app.exe. Anything not rooted or not
        /// ending in .exe yields null.
        /// </summary>
        public static string IconExecutable(string icon)
        {
            if (string.IsNullOrWhiteSpace(icon)) return null;
            string path = icon.Trim();
            if (path.StartsWith("\""))
            {
                // For a quoted value, the text after the closing quote is ignored, so an index
                // there is not validated.
                int end = path.IndexOf('"', 1); if (end < 0) return null;
                path = path.Substring(1, end - 1);
            }
            else
            {
                int comma = path.LastIndexOf(',');
                // Only the last comma is treated as the index separator, and a non-integer index
                // gives null. An unquoted string without a comma is used whole.
                if (comma >= 0) { int index; if (!int.TryParse(path.Substring(comma + 1), out index)) return null; path = path.Substring(0, comma); }
            }
            if (!Path.IsPathRooted(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            try { return Path.GetFullPath(path); }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
        }
        public static bool IsClientDisplayName(string name)
        {
            if (string.Equals(name, "OpenCode", StringComparison.OrdinalIgnoreCase)) return true;
            Version version;
            // Version.TryParse needs at least two components, so "OpenCode 2.1" passes while
            // "OpenCode 2" does not. The 9 skips the prefix and its space.
            return name != null && name.StartsWith("OpenCode ", StringComparison.OrdinalIgnoreCase)
                && Version.TryParse(name.Substring(9), out version);
        }
        public static bool CompatibleVersion(string version)
        {
            Version value;
            return Version.TryParse(version, out value) && value.Major == 2 && value.Minor == 1 && value.Build == 4
                && (value.Revision == -1 || value.Revision == 0);
        }
    }
    public static class LaunchContext
    {
        /// <summary>
        /// Returns the path length in characters, or the required buffer size when the buffer is
        /// too small, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandle", CharSet = CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
            StringBuilder path, uint length, uint flags);
        /// <summary>
        /// Creates a temporary file in the roaming application data folder, asks the OS for its
        /// final path, and compares that with the requested full path, ignoring case. It returns
        /// false when they differ, for example through a junction on the way, and also on I/O or
        /// access errors.
        /// </summary>
        public static bool HasDirectProfileAccess()
        {
            try
            {
                string probe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    ".alretia-context-" + Guid.NewGuid().ToString("N") + ".tmp");
                // DeleteOnClose removes the probe file when the stream is disposed, including on
                // the early returns.
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.ReadWrite,
                    FileShare.ReadWrite, 1, FileOptions.DeleteOnClose))
                {
                    var resolved = new StringBuilder(32768);
                    uint length = GetFinalPathNameByHandle(stream.SafeFileHandle, resolved, (uint)resolved.Capacity, 0);
                    // A result of 0 means failure, and a result at or above the capacity means the
                    // buffer was too small. Both count as no direct access.
                    if (length == 0 || length >= resolved.Capacity) return false;
                    string value = resolved.ToString();
                    // The normalized DOS form starts with the \\?\ prefix, which GetFullPath does
                    // not produce, so the prefix is removed before comparing.
                    if (value.StartsWith(@"\\?\", StringComparison.Ordinal)) value = value.Substring(4);
                    return string.Equals(Path.GetFullPath(probe), value, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
