/*
 * Writes a fixed model preset next to a user's opencode.jsonc and seeds a desktop data directory,
 * and afterwards accepts only files whose content it can reproduce exactly. Apply reads the config
 * and derives an overlay from it. It writes that overlay as opencode.json plus an identical marker
 * file. On later runs it either confirms both files still match or upgrades a helper-less overlay
 * to one carrying an mcp entry. PrepareDesktopDefaults writes a seed and a prepared marker only
 * into a directory holding no database or config yet. Paths are checked for reparse points, and
 * the failures the code detects raise InvalidOperationException with a fixed code as the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace IxneMex
{
    public static class ModelPreset
    {
        /// <summary>
        /// Listed first in AlretiaModelIds, so it leads the visible entries in the desktop seed.
        /// </summary>
        public const string DefaultAlretiaModel = "claude-opus-5";
        /// <summary>
        /// Parsed by Parse on every use, so it must stay a JSON object with no '/' outside string
        /// literals. The slashes in the URL are inside a string and pass. Its model keys are the
        /// same ids, in the same order, as FreeModelIds.
        /// </summary>
        private const string FreeProviderJson = "{\"name\":\"OpenCode (бесплатные)\",\"npm\":\"@ai-sdk/openai-compatible\",\"options\":{\"apiKey\":\"public\",\"baseURL\":\"https://opencode.ai/inference/openai/v1\"},\"models\":{\"big-pickle\":{\"name\":\"Big Pickle\",\"family\":\"big-pickle\",\"tool_call\":true,\"interleaved\":{\"field\":\"reasoning_content\"},\"cost\":{\"input\":0,\"output\":0,\"cache_read\":0,\"cache_write\":0},\"limit\":{\"context\":200000,\"input\":160000,\"output\":32000},\"modalities\":{\"input\":[\"text\"],\"output\":[\"text\"]}},\"beam-free\":{\"name\":\"Beam Free\",\"family\":\"beam\",\"tool_call\":true,\"interleaved\":{\"field\":\"reasoning_content\"},\"cost\":{\"input\":0,\"output\":0,\"cache_read\":0},\"limit\":{\"context\":1048576,\"output\":131072},\"modalities\":{\"input\":[\"text\"],\"output\":[\"text\"]}},\"flint-40b-free\":{\"name\":\"Flint 40B Free\",\"family\":\"flint\",\"tool_call\":true,\"interleaved\":{\"field\":\"reasoning_content\"},\"cost\":{\"input\":0,\"output\":0,\"cache_read\":0},\"limit\":{\"context\":262144,\"output\":65536},\"modalities\":{\"input\":[\"text\"],\"output\":[\"text\"]}},\"mimo-v2.6-flash-free\":{\"name\":\"MiMo-V2.6-Flash Free\",\"family\":\"mimo\",\"tool_call\":true,\"interleaved\":{\"field\":\"reasoning_content\"},\"cost\":{\"input\":0,\"output\":0,\"cache_read\":0},\"limit\":{\"context\":200000,\"output\":32000},\"modalities\":{\"input\":[\"text\",\"image\",\"audio\",\"video\"],\"output\":[\"text\"]}},\"nemotron-3.5-super-vl-free\":{\"name\":\"Nemotron 3.5 Super VL Free\",\"family\":\"nemotron\",\"tool_call\":true,\"interleaved\":{\"field\":\"reasoning_content\"},\"cost\":{\"input\":0,\"output\":0,\"cache_read\":0},\"limit\":{\"context\":1048576,\"input\":1048576,\"output\":131072},\"modalities\":{\"input\":[\"text\",\"image\"],\"output\":[\"text\"]}},\"nemotron-3.5-lightning-free\":{\"name\":\"Nemotron 3.5 Lightning Free\",\"family\":\"nemotron\",\"tool_call\":true,\"interleaved\":{\"field\":\"reasoning_content\"},\"cost\":{\"input\":0,\"output\":0,\"cache_read\":0},\"limit\":{\"context\":262144,\"output\":262144},\"modalities\":{\"input\":[\"text\"],\"output\":[\"text\"]}},\"deepseek-v4.1-flash-free\":{\"name\":\"DeepSeek V4.1 Flash Free\",\"family\":\"deepseek-flash\",\"tool_call\":true,\"interleaved\":{\"field\":\"reasoning_content\"},\"cost\":{\"input\":0,\"output\":0,\"cache_read\":0},\"limit\":{\"context\":200000,\"output\":32000},\"modalities\":{\"input\":[\"text\",\"image\"],\"output\":[\"text\"]}},\"glm-5.3-flash-free\":{\"name\":\"GLM-5.3-Flash Free\",\"family\":\"glm-flash\",\"tool_call\":true,\"interleaved\":{\"field\":\"reasoning_content\"},\"cost\":{\"input\":0,\"output\":0,\"cache_read\":0},\"limit\":{\"context\":200000,\"output\":32000},\"modalities\":{\"input\":[\"text\",\"image\",\"video\",\"pdf\"],\"output\":[\"text\"]}}}}";
        /// <summary>
        /// A fresh array is built on every call, so a caller that changes the returned array cannot
        /// affect DesktopSeed or other callers.
        /// </summary>
        public static string[] FreeModelIds { get { return new []{"big-pickle","beam-free","flint-40b-free","mimo-v2.6-flash-free","nemotron-3.5-super-vl-free","nemotron-3.5-lightning-free","deepseek-v4.1-flash-free","glm-5.3-flash-free"}; } }
        public static string[] AlretiaModelIds { get { return new []{DefaultAlretiaModel,"gpt-5.6-sol","claude-sonnet-5","claude-opus-5.5","claude-sonnet-5.5","gpt-6-astra","gpt-6.1-sol"}; } }
        /// <summary>
        /// A new serializer is made per call. The 1048576 length limit matches the file size cap
        /// enforced in ExactFile and Apply.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 }; }
        /// <summary>
        /// Ordinal comparison makes key lookups case-sensitive, so "Provider" is not treated as
        /// "provider".
        /// </summary>
        private static Dictionary<string, object> Map() { return new Dictionary<string, object>(StringComparer.Ordinal); }
        /// <summary>
        /// Returns the object stored under key. If the key is missing, it inserts and returns an
        /// empty object, which mutates parent. A non-object value, such as a string or an array, is
        /// rejected.
        /// </summary>
        private static Dictionary<string, object> Child(Dictionary<string, object> parent, string key) {
            object raw; if (!parent.TryGetValue(key, out raw)) { var created = Map(); parent[key] = created; return created; }
            var value = raw as Dictionary<string, object>; if (value == null) throw new InvalidOperationException("PRESET_CONFIG_UNSUPPORTED");
            return value;
        }
        /// <summary>
        /// Walks from the full path up through each parent to the root and throws if any existing
        /// component is a reparse point. Components that do not exist yet are skipped, so callers
        /// check again after creating directories or files.
        /// </summary>
        private static void SafePath(string path) {
            for (var cursor = Path.GetFullPath(path); !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor))
                if ((File.Exists(cursor) || Directory.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("PRESET_UNSAFE_PATH");
        }
        /// <summary>
        /// Scans for '/' outside string literals, with backslash escapes tracked, so
        /// comment-bearing JSONC is refused before deserializing. For example, {"a":"x/y"} passes
        /// and {"a":1}//c is rejected. Malformed JSON or a non-object root, such as [1], becomes
        /// PRESET_CONFIG_INVALID.
        /// </summary>
        private static Dictionary<string, object> Parse(string text) { bool quote = false, escaped = false; foreach (var t in text) { if (quote) { if (escaped) escaped = false; else if (t == '\\') escaped = true; else if (t == '"') quote = false; } else if (t == '"') quote = true; else if (t == '/') throw new InvalidOperationException("PRESET_JSONC_UNSUPPORTED"); } try { var root = Json().DeserializeObject(text) as Dictionary<string, object>; if (root == null) throw new ArgumentException(); return root; } catch (ArgumentException) { throw new InvalidOperationException("PRESET_CONFIG_INVALID"); } }
        /// <summary>
        /// Builds an object whose single "model" value is itself a serialized JSON string, so the
        /// inner object is encoded twice. Preset models are shown and free models hidden. The
        /// output is deterministic, which lets later runs compare it byte for byte.
        /// </summary>
        private static string DesktopSeed()
        {
            var entries = new List<object>();
            foreach (var model in AlretiaModelIds) entries.Add(new { providerID = "alretia", modelID = model, visibility = "show" });
            foreach (var model in FreeModelIds) entries.Add(new { providerID = "opencode-free", modelID = model, visibility = "hide" });
            return Json().Serialize(new Dictionary<string, object> { { "model", Json().Serialize(new { recent = entries, favorite = new object[0], variant = Map() }) } });
        }
        /// <summary>
        /// Any of the main, -wal or -shm files counts as an existing database.
        /// </summary>
        private static bool DatabaseExists(string directory) { var path = Path.Combine(directory, "drafts.sqlite"); return File.Exists(path) || File.Exists(path + "-wal") || File.Exists(path + "-shm"); }
        /// <summary>
        /// Returns false when the file is missing, larger than 1048576 bytes, or different in text.
        /// A reparse point anywhere on the path throws instead.
        /// </summary>
        private static bool ExactFile(string path, string expected) {
            SafePath(path); return File.Exists(path) && new FileInfo(path).Length <= 1048576 && File.ReadAllText(path) == expected;
        }
        /// <summary>
        /// FileMode.CreateNew fails if the file already exists, so this never overwrites.
        /// Flush(true) pushes the bytes to disk before the caller's next step.
        /// </summary>
        private static void CreatePrivateFile(string path, string text) {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                var bytes = Encoding.UTF8.GetBytes(text); stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
            }
        }
        public static void PrepareDesktopDefaults(string desktopDataDirectory)
        {
            var directory = Path.GetFullPath(desktopDataDirectory); var expected = DesktopSeed(); SafePath(directory);
            var configPath = Path.Combine(directory, "opencode.global.dat"); var prepared = Path.Combine(directory, "alretia-model-preset-v1.prepared");
            SafePath(configPath); SafePath(prepared);
            // The prepared marker means a previous run finished here. The marker must still equal
            // the seed, and a config, if present, must too. A missing config is accepted only when
            // a database now exists, so a bare marker is refused. None of these checks writes
            // anything.
            if (File.Exists(prepared)) { if (!ExactFile(prepared, expected) || (File.Exists(configPath) && !ExactFile(configPath, expected))) throw new InvalidOperationException("PRESET_DESKTOP_NOT_FRESH"); if (!File.Exists(configPath) && !DatabaseExists(directory)) throw new InvalidOperationException("PRESET_DESKTOP_NOT_FRESH"); return; }
            // A first run requires that neither a database nor a config exists yet.
            if (DatabaseExists(directory) || File.Exists(configPath)) throw new InvalidOperationException("PRESET_DESKTOP_NOT_FRESH");
            Directory.CreateDirectory(directory);
            // Repeated because the directories may not have existed during the first check.
            SafePath(directory);
            var wrote = false;
            try {
                if (DatabaseExists(directory)) throw new InvalidOperationException("PRESET_DESKTOP_NOT_FRESH");
                CreatePrivateFile(configPath, expected);
                wrote = true;
                CreatePrivateFile(prepared, expected);
                wrote = false;
            } finally { if (wrote) File.Delete(configPath); }
        }
        /// <summary>
        /// Only PRESET_DESKTOP_NOT_FRESH becomes false. Other codes and I/O exceptions propagate.
        /// </summary>
        public static bool TryPrepareFreshDesktopDefaults(string directory)
        {
            try { PrepareDesktopDefaults(directory); return true; }
            catch (InvalidOperationException failure) { if (failure.Message == "PRESET_DESKTOP_NOT_FRESH") return false; throw; }
        }
        private static string DesiredConfiguration(string original)
        {
            // Refuses configs that already use keys the overlay would set, or related
            // provider-filtering keys.
            var root = Parse(original); if (root.ContainsKey("policies") || root.ContainsKey("experimental") || root.ContainsKey("enabled_providers") || root.ContainsKey("disabled_providers") || root.ContainsKey("providers")) throw new InvalidOperationException("PRESET_CONFIG_UNSUPPORTED");
            // The user's config must already define the alretia provider and must not define
            // opencode-free. A missing provider key yields an empty object here and fails the same
            // check.
            var providers = Child(root, "provider"); if (!providers.ContainsKey("alretia") || providers.ContainsKey("opencode-free")) throw new InvalidOperationException("PRESET_CONFIG_UNSUPPORTED");
            // Nothing from the original is copied. The result depends on the original only through
            // the checks above.
            var desired = Map(); desired["enabled_providers"] = new[] { "alretia", "opencode-free" }; desired["provider"] = new Dictionary<string, object> { { "opencode-free", Parse(FreeProviderJson) } };
            // The trailing newline is part of the exact bytes that ExactFile compares later.
            return Json().Serialize(desired) + Environment.NewLine;
        }
        internal static string ExpectedOwnedOverlay(string original, string helper)
        {
            // The result is determined entirely by original and helper, so recomputing it on a
            // later run reproduces the same bytes.
            var text = DesiredConfiguration(original);
            // The empty PSModulePath keeps the helper from inheriting the user's PowerShell module
            // path. Any existing mcp entry named alretia is a conflict, and a non-object mcp value
            // is rejected.
            if (helper != null) { if (!Path.IsPathRooted(helper)) throw new InvalidOperationException("PRESET_HELPER_PATH"); var existing = Parse(original); object rawMcp; if (existing.TryGetValue("mcp", out rawMcp)) { var mcp = rawMcp as Dictionary<string, object>; if (mcp == null || mcp.ContainsKey("alretia")) throw new InvalidOperationException("PRESET_MCP_CONFLICT"); } var complete = Parse(text); complete["mcp"] = new { alretia = new { type = "local", command = new[] { helper, "mcp" }, enabled = true, environment = new Dictionary<string, string> { { "PSModulePath", "" }, { "ALRETIA_TOKEN_STORAGE", "file" } }, timeout = 60000 } }; text = Json().Serialize(complete) + Environment.NewLine; }
            return text;
        }
        /// <summary>
        /// Both files must match the same variant. A config holding the plain overlay next to a
        /// marker holding the complete one returns false.
        /// </summary>
        internal static bool IsOwnedOverlay(string directory, string original, string helper)
        {
            var config = Path.Combine(directory, "opencode.json"); var marker = Path.Combine(directory, "opencode.json.alretia-preset-owned");
            var plain = ExpectedOwnedOverlay(original, null);
            if (ExactFile(config, plain) && ExactFile(marker, plain)) return true;
            if (helper == null) return false;
            var complete = ExpectedOwnedOverlay(original, helper);
            return ExactFile(config, complete) && ExactFile(marker, complete);
        }
        /// <summary>
        /// Applies the overlay without an mcp entry.
        /// </summary>
        public static void Apply(string configPath, string desktopDataDirectory) { Apply(configPath, desktopDataDirectory, null); }
        public static void Apply(string configPath, string desktopDataDirectory, string helper)
        {
            configPath = Path.GetFullPath(configPath); desktopDataDirectory = Path.GetFullPath(desktopDataDirectory);
            if (!string.Equals(Path.GetFileName(configPath), "opencode.jsonc", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("PRESET_CONFIG_UNSUPPORTED");
            SafePath(configPath); SafePath(desktopDataDirectory);
            // Same 1048576-byte cap as ExactFile.
            if (!File.Exists(configPath) || new FileInfo(configPath).Length > 1048576) throw new InvalidOperationException("PRESET_CONFIG_INVALID");
            var original = File.ReadAllText(configPath);
            // The helper path is embedded in the overlay as a command, so its components are
            // checked for reparse points first.
            if (helper != null) SafePath(helper);
            var overlay = ExpectedOwnedOverlay(original, helper);
            // This is the helper-less overlay, used to recognise and upgrade output from earlier
            // runs. When helper is null it equals overlay.
            var legacyOverlay = ExpectedOwnedOverlay(original, null);
            // The staging file sits in the same directory as the target and gets a unique
            // 32-hex-digit suffix.
            var directory = Path.GetDirectoryName(configPath); var active = Path.Combine(directory, "opencode.json"); var marker = Path.Combine(directory, "opencode.json.alretia-preset-owned"); var staging = active + ".preset-" + Guid.NewGuid().ToString("N") + ".tmp";
            SafePath(active); SafePath(marker);
            if (File.Exists(active))
            {
                // Upgrade path for a helper-less overlay. It also accepts a marker that is already
                // upgraded, which is what an interrupted upgrade leaves behind. The marker is
                // replaced before the active file, so a stop between the two steps lands back in
                // this branch. AtomicReplace skips a file that already holds the new text.
                if (helper != null && ExactFile(active, legacyOverlay) && (ExactFile(marker, legacyOverlay) || ExactFile(marker, overlay))) { TryPrepareFreshDesktopDefaults(desktopDataDirectory); AtomicReplace(marker, overlay, legacyOverlay); AtomicReplace(active, overlay, legacyOverlay); return; }
                // A rerun where both files already match is a no-op apart from the desktop step.
                if (!ExactFile(active, overlay) || !ExactFile(marker, overlay)) throw new InvalidOperationException("PRESET_OVERLAY_CONFLICT");
                TryPrepareFreshDesktopDefaults(desktopDataDirectory); return;
            }
            // A marker without an active file is accepted only if it matches. That state is left
            // behind when a run fails after creating the marker but before the move.
            if (File.Exists(marker) && !ExactFile(marker, overlay)) throw new InvalidOperationException("PRESET_OVERLAY_CONFLICT");
            TryPrepareFreshDesktopDefaults(desktopDataDirectory);
            try { CreatePrivateFile(staging, overlay); if (!File.Exists(marker)) CreatePrivateFile(marker, overlay); SafePath(configPath); if (File.ReadAllText(configPath) != original) throw new InvalidOperationException("PRESET_CONFIG_CHANGED"); SafePath(active); File.Move(staging, active); }
            finally { if (File.Exists(staging)) File.Delete(staging); }
        }
        /// <summary>
        /// Replaces only content equal to the legacy text. The byte comparison before File.Replace
        /// catches edits made after the first read; the backup is then compared with those bytes to
        /// confirm that the replaced file was the one inspected. The staging file copies the
        /// target's ACL, where the platform has ACLs, so the replacement keeps its permissions.
        /// </summary>
        private static void AtomicReplace(string path, string text, string legacy) { SafePath(path); var priorBytes = File.ReadAllBytes(path); var original = File.ReadAllText(path); if (original == text) return; if (original != legacy) throw new InvalidOperationException("PRESET_OVERLAY_CONFLICT"); var staging = path + ".upgrade-" + Guid.NewGuid().ToString("N"); var backup = path + ".alretia-backup-" + Guid.NewGuid().ToString("N"); try { CreatePrivateFile(staging, text); SafeFiles.CopyAccessControl(path, staging); SafePath(path); if (Convert.ToBase64String(File.ReadAllBytes(path)) != Convert.ToBase64String(priorBytes)) throw new InvalidOperationException("PRESET_CONFIG_CHANGED"); File.Replace(staging, path, backup, false); if (Convert.ToBase64String(File.ReadAllBytes(backup)) != Convert.ToBase64String(priorBytes) || File.ReadAllText(path) != text) throw new InvalidOperationException("PRESET_CONFIG_CHANGED"); } finally { if (File.Exists(staging)) File.Delete(staging); } }
    }
}
