using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace IxneMex.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// The remote entry that RepairMcp recognises; its url must match, because a different host
        /// is refused.
        /// </summary>
        internal const string Remote = "{\"type\":\"remote\",\"url\":\"https://api.service.example/mcp\",\"enabled\":true,\"oauth\":{\"clientId\":\"https://api.service.example/.well-known/oauth-client/service-cli-mcp.json\",\"scope\":\"mcp:tools offline_access\",\"redirectUri\":\"http://127.0.0.1:19876/mcp/oauth/callback\"}}";

        [Fact]
        public void ModelPatchAddsMissingModelsAndKeepsTheRest()
        {
            // User settings sit beside one existing model, and the default model points elsewhere.
            const string text = "{ \"theme\": \"dark\",\n  \"provider\": { \"alretia\": { \"options\": {\"baseURL\": \"https://keep\"}, \"models\": { \"claude-opus-5\": { \"name\": \"Mine\" } } } },\n  \"model\": \"other/model\" }";
            var patched = ExistingModelPatch.Apply(text, ModelPreset.AlretiaModelIds, ModelPreset.DefaultAlretiaModel);
            Assert.True(ExistingModelPatch.Matches(patched, ModelPreset.AlretiaModelIds, ModelPreset.DefaultAlretiaModel));
            // The missing models are appended after the existing one, and every byte before the
            // insertion stays as it was.
            Assert.StartsWith("{ \"theme\": \"dark\",\n  \"provider\": { \"alretia\": { \"options\": {\"baseURL\": \"https://keep\"}, \"models\": { \"claude-opus-5\": { \"name\": \"Mine\" } ,\"gpt-5.6-sol\":", patched);
            // A second Apply changes nothing.
            Assert.Equal(patched, ExistingModelPatch.Apply(patched, ModelPreset.AlretiaModelIds, ModelPreset.DefaultAlretiaModel));
            // These are refused: a non-string model, a config with no provider.alretia section,
            // and a duplicated model key.
            foreach (var unsupported in new[] { "{\"model\":1,\"provider\":{\"alretia\":{\"models\":{}}}}", "{\"model\":\"a\"}", "{\"model\":\"a\",\"model\":\"b\",\"provider\":{\"alretia\":{\"models\":{}}}}" })
                Assert.Equal("EXISTING_CONFIGURATION_UNSUPPORTED", Assert.Throws<InvalidOperationException>(() => ExistingModelPatch.Apply(unsupported, ModelPreset.AlretiaModelIds, ModelPreset.DefaultAlretiaModel)).Message);
        }

        [Fact]
        public void RepairMcpReplacesOnlyTheKnownRemoteEntry()
        {
            var text = "{\"model\":\"x\",\"mcp\":{\"alretia\":" + Remote + "}}";
            var repaired = ExistingModelPatch.RepairMcp(text, "/opt/helper/alretia.exe");
            var local = (System.Collections.Generic.Dictionary<string, object>)((System.Collections.Generic.Dictionary<string, object>)ExistingModelPatch.Object(repaired)["mcp"])["alretia"];
            Assert.Equal("local", local["type"]);
            Assert.Equal(new object[] { "/opt/helper/alretia.exe", "mcp" }, (object[])local["command"]);
            // Text before the mcp section is kept byte for byte.
            Assert.StartsWith("{\"model\":\"x\",", repaired);
            // Repairing an already repaired file changes nothing.
            Assert.Equal(repaired, ExistingModelPatch.RepairMcp(repaired, "/opt/helper/alretia.exe"));
            // A remote entry with any other url is left alone and refused.
            Assert.Equal("MCP_CONFIGURATION_UNSUPPORTED", Assert.Throws<InvalidOperationException>(() => ExistingModelPatch.RepairMcp(text.Replace("api.service.example/mcp", "elsewhere.example/mcp"), "/opt/helper/alretia.exe")).Message);
        }

        [Fact]
        public void WritePreservingReplacesOnlyTheExpectedBytes()
        {
            using (var box = new Sandbox())
            {
                var path = box.Write(Path.Combine(box.Root, "opencode.jsonc"), "old");
                byte[] old = Encoding.UTF8.GetBytes("old"), updated = Encoding.UTF8.GetBytes("new");
                // Identical bytes mean nothing is written and no backup is made.
                Assert.Null(ExistingModelPatch.WritePreserving(path, old, old));
                var backup = ExistingModelPatch.WritePreserving(path, old, updated);
                Assert.Equal("new", File.ReadAllText(path));
                // The backup holds the bytes that were replaced.
                Assert.Equal("old", File.ReadAllText(backup));
                // The file now holds "new" and no longer matches the expected "old", so it is
                // refused.
                Assert.Equal("EXISTING_CONFIGURATION_CHANGED", Assert.Throws<InvalidOperationException>(() => ExistingModelPatch.WritePreserving(path, old, updated)).Message);
                // The callback edits the file between read and replace; the change is detected and
                // the edit survives.
                Assert.Equal("EXISTING_CONFIGURATION_CHANGED", Assert.Throws<InvalidOperationException>(() => ExistingModelPatch.WritePreserving(path, updated, old, () => File.WriteAllText(path, "edited"))).Message);
                Assert.Equal("edited", File.ReadAllText(path));
                // Only the config and its single backup exist, so a refused write leaves no stray
                // files.
                Assert.Equal(2, Directory.GetFiles(box.Root).Length);
            }
        }

        [Fact]
        public void PresetWritesTheOwnedOverlayOnce()
        {
            using (var box = new Sandbox())
            {
                var config = box.Write(Path.Combine(box.OpenCode, "opencode.jsonc"), "{\"provider\":{\"alretia\":{\"models\":{}}},\"model\":\"alretia/claude-opus-5\"}");
                var desktop = Path.Combine(box.Config, "ai.opencode.desktop");
                ModelPreset.Apply(config, desktop, "/opt/helper/alretia.exe");
                var overlay = File.ReadAllText(Path.Combine(box.OpenCode, "opencode.json"));
                // The owned copy equals the overlay and marks it as written by the preset.
                Assert.Equal(overlay, File.ReadAllText(Path.Combine(box.OpenCode, "opencode.json.alretia-preset-owned")));
                Assert.Contains("\"enabled_providers\":[\"alretia\",\"opencode-free\"]", overlay);
                Assert.Contains("\"command\":[\"/opt/helper/alretia.exe\",\"mcp\"]", overlay);
                Assert.True(File.Exists(Path.Combine(desktop, "opencode.global.dat")));
                ModelPreset.Apply(config, desktop, "/opt/helper/alretia.exe");
                // A second Apply leaves the overlay unchanged.
                Assert.Equal(overlay, File.ReadAllText(Path.Combine(box.OpenCode, "opencode.json")));
                // A user's own opencode.json is never replaced, and JSONC comments are not parsed.
                File.WriteAllText(Path.Combine(box.OpenCode, "opencode.json"), "{}");
                Assert.Equal("PRESET_OVERLAY_CONFLICT", Assert.Throws<InvalidOperationException>(() => ModelPreset.Apply(config, desktop, "/opt/helper/alretia.exe")).Message);
                File.WriteAllText(config, "{\"provider\":{\"alretia\":{}} // mine\n}");
                // A null helper path still fails, and the JSONC check fails first.
                Assert.Equal("PRESET_JSONC_UNSUPPORTED", Assert.Throws<InvalidOperationException>(() => ModelPreset.Apply(config, desktop, null)).Message);
                File.WriteAllText(config, "{\"provider\":{\"alretia\":{}},\"mcp\":{\"alretia\":{}}}");
                File.Delete(Path.Combine(box.OpenCode, "opencode.json"));
                // An mcp.alretia entry already in the config conflicts with the overlay's own.
                Assert.Equal("PRESET_MCP_CONFLICT", Assert.Throws<InvalidOperationException>(() => ModelPreset.Apply(config, desktop, "/opt/helper/alretia.exe")).Message);
            }
        }

        [Fact]
        public void DesktopDefaultsOnlyForAFreshApp()
        {
            using (var box = new Sandbox())
            {
                var fresh = Path.Combine(box.Root, "fresh");
                ModelPreset.PrepareDesktopDefaults(fresh);
                var seed = File.ReadAllText(Path.Combine(fresh, "opencode.global.dat"));
                Assert.Contains("\\\"providerID\\\":\\\"alretia\\\"", seed);
                // The prepared marker holds the same content as the seed.
                Assert.Equal(seed, File.ReadAllText(Path.Combine(fresh, "alretia-model-preset-v1.prepared")));
                // Preparing an already prepared directory again does not throw.
                ModelPreset.PrepareDesktopDefaults(fresh);
                var used = Path.Combine(box.Root, "used");
                // Any existing file, even an empty one, makes the directory not fresh.
                box.Write(Path.Combine(used, "drafts.sqlite-wal"), "");
                Assert.Equal("PRESET_DESKTOP_NOT_FRESH", Assert.Throws<InvalidOperationException>(() => ModelPreset.PrepareDesktopDefaults(used)).Message);
                // The Try variant reports false instead of throwing.
                Assert.False(ModelPreset.TryPrepareFreshDesktopDefaults(used));
                // A refusal writes nothing beside the file that was already there.
                Assert.Single(Directory.GetFiles(used));
            }
        }
    }
}
