/*
 * Checks the installers of skill packs: the global install into the config folder, the
 * per-direction workspace, and the direction packs that use both. Pack builds an in-memory pack
 * whose keys are relative paths and whose values are file bytes. Snapshot reads every file under a
 * folder so two installs can be compared. Each test runs in a Sandbox, whose XDG variables point
 * the global config folder at a temporary tree. The tests assert that repeat installs change
 * nothing, and that foreign files or a block the user edited stop the install with an
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace IxneMex.Tests
{
    public class SkillsTests
    {
        /// <summary>
        /// Every pack holds a root AGENTS.md plus one SKILL.md per name under
        /// .opencode/skills/&lt;name&gt;/, with front matter naming the skill, so Pack("a","b")
        /// yields three entries. A repeated name overwrites its entry through the indexer instead
        /// of throwing, so Pack("a","a") gives two entries.
        /// </summary>
        static Dictionary<string, byte[]> Pack(params string[] skills)
        {
            var files = new Dictionary<string, byte[]> { { "AGENTS.md", Encoding.UTF8.GetBytes("# workspace") } };
            foreach (var skill in skills) files[".opencode/skills/" + skill + "/SKILL.md"] = Encoding.UTF8.GetBytes("---\nname: " + skill + "\n---\n");
            return files;
        }

        /// <summary>
        /// Keys are full paths and values are file text. Assert.Equal on two snapshots therefore
        /// fails if any file was added, removed or rewritten with other content, but it does not
        /// see timestamps or empty folders.
        /// </summary>
        static Dictionary<string, string> Snapshot(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);
        }

        [Fact]
        public void GlobalInstallWritesSkillsCatalogAndBlockOnce()
        {
            using (var box = new Sandbox())
            {
                var config = box.OpenCode;
                var agents = box.Write(Path.Combine(config, "AGENTS.md"), "My own notes.");
                // The .opencode/skills prefix of the pack is expected to land under skills/
                // directly in the config folder. A catalog JSON must appear beside it, and a
                // marked block must follow the user's own text in AGENTS.md.
                GlobalSkills.Install(null, null, Pack("one-skill"), config);
                Assert.True(File.Exists(Path.Combine(config, "skills", "one-skill", "SKILL.md")));
                Assert.True(File.Exists(Path.Combine(config, ".alretia-global-skills.json")));
                Assert.StartsWith("My own notes.\n" + GlobalSkills.Begin, File.ReadAllText(agents));
                Assert.Contains("Навыки: one-skill.", File.ReadAllText(agents));
                // Installing the same pack a second time must leave every file byte for byte as it
                // was.
                var before = Snapshot(config);
                GlobalSkills.Install(null, null, Pack("one-skill"), config);
                Assert.Equal(before, Snapshot(config));
                // A second pack adds to the catalog rather than replacing it, so the block then
                // lists both names with one-skill first.
                GlobalSkills.Install(null, null, Pack("two-skill"), config);
                Assert.Contains("Навыки: one-skill, two-skill.", File.ReadAllText(agents));
                // A block that the user edited is left as it is.
                var edited = File.ReadAllText(agents).Replace("one-skill, two-skill", "my list");
                File.WriteAllText(agents, edited);
                // Once the block text no longer matches what was written, the install must throw
                // without doing anything. The edited file stays as the user left it, and the new
                // skill folder is not created.
                Assert.Contains("изменён или удалён пользователем", Assert.Throws<InvalidOperationException>(() => GlobalSkills.Install(null, null, Pack("three-skill"), config)).Message);
                Assert.Equal(edited, File.ReadAllText(agents));
                Assert.False(Directory.Exists(Path.Combine(config, "skills", "three-skill")));
            }
        }

        [Fact]
        public void GlobalInstallRefusesAFileChangedByAnother()
        {
            using (var box = new Sandbox())
            {
                // A SKILL.md already present where the pack would write, but not installed by it,
                // must keep its text instead of being overwritten.
                var skill = box.Write(Path.Combine(box.OpenCode, "skills", "one-skill", "SKILL.md"), "someone else's");
                Assert.Contains("Файл сохранён", Assert.Throws<InvalidOperationException>(() => GlobalSkills.Install(null, null, Pack("one-skill"), box.OpenCode)).Message);
                Assert.Equal("someone else's", File.ReadAllText(skill));
                // A pack entry that climbs out with .. must also throw rather than write outside
                // the skills folder.
                Assert.Throws<InvalidOperationException>(() => GlobalSkills.Install(null, null, new Dictionary<string, byte[]> { { ".opencode/skills/../x/SKILL.md", new byte[1] } }, box.OpenCode));
            }
        }

        [Fact]
        public void WorkspaceIsCreatedOnceWithItsMarker()
        {
            using (var box = new Sandbox())
            {
                var target = Path.Combine(box.Root, "work", "developer");
                // PrepareFiles returns true when it creates the workspace, and false when the
                // marker for the same direction is already there.
                Assert.True(ProfilePack.PrepareFiles("developer", target, Pack("one-skill")));
                Assert.True(File.Exists(Path.Combine(target, ".alretia-profile.json")));
                // The root AGENTS.md of the pack is copied into the workspace with its text
                // unchanged.
                Assert.Equal("# workspace", File.ReadAllText(Path.Combine(target, "AGENTS.md")));
                Assert.False(ProfilePack.PrepareFiles("developer", target, Pack("one-skill")));
                // The same folder requested for a different direction is refused, so the marker
                // ties the folder to one direction name.
                Assert.Contains("другим пакетом", Assert.Throws<InvalidOperationException>(() => ProfilePack.PrepareFiles("analyst", target, Pack("one-skill"))).Message);
                var foreign = Path.Combine(box.Root, "mine");
                box.Write(Path.Combine(foreign, "notes.txt"), "mine");
                // A non-empty folder without a marker is refused, and Assert.Single confirms
                // nothing was added beside the user's one file.
                Assert.Contains("не принадлежит", Assert.Throws<InvalidOperationException>(() => ProfilePack.PrepareFiles("developer", foreign, Pack("one-skill"))).Message);
                Assert.Single(Directory.GetFiles(foreign, "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void DirectionsInstallTheirPacks()
        {
            using (var box = new Sandbox())
            {
                string developer = Path.Combine(box.Root, "developer"), analyst = Path.Combine(box.Root, "analyst"), video = Path.Combine(box.Root, "video");
                var agents = Path.Combine(box.OpenCode, "AGENTS.md");
                // Prepare takes only a direction name and resolves the pack itself. For developer
                // it must create the workspace, install the shared start skill globally and list
                // the workspace path in the global AGENTS.md.
                Assert.True(ProfilePack.Prepare("developer", developer));
                Assert.True(File.Exists(Path.Combine(developer, ".alretia-profile.json")));
                Assert.True(File.Exists(Path.Combine(developer, "AGENTS.md")));
                Assert.True(File.Exists(Path.Combine(box.OpenCode, "skills", "alretia-start", "SKILL.md")));
                Assert.Contains("- Разработка: `" + developer + "`", File.ReadAllText(agents));
                // A second direction adds its own line and its own skill without removing those of
                // the first.
                Assert.True(ProfilePack.Prepare("analyst", analyst));
                Assert.Contains("- Аналитика: `" + analyst + "`", File.ReadAllText(agents));
                Assert.True(File.Exists(Path.Combine(box.OpenCode, "skills", "alretia-analyst", "SKILL.md")));
                // The snapshot covers the whole sandbox, both workspaces and the config tree, so a
                // repeated Prepare must touch none of them.
                var before = Snapshot(box.Root);
                Assert.False(ProfilePack.Prepare("developer", developer));
                Assert.Equal(before, Snapshot(box.Root));
                // The video direction needs the pinned helper, which is not there.
                Assert.Contains("проверенный компонент", Assert.Throws<InvalidOperationException>(() => ProfilePack.Prepare("video", video)).Message);
                // The refusal comes before the workspace folder is created, so a failed direction
                // leaves nothing behind.
                Assert.False(Directory.Exists(video));
                // A direction name that is not known also throws.
                Assert.Throws<InvalidOperationException>(() => ProfilePack.Prepare("unknown", video));
            }
        }
    }
}
