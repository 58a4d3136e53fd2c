// Stand-in for the Провод helper command-line program (alretia.exe) and its sign-in service, which
// are not rebuilt here. It answers the two commands that IxneMex runs, from the global
// opencode.jsonc (XDG_CONFIG_HOME, else .config in the user profile, then opencode):
//   status  the connection is configured when the file holds provider.alretia;
//   setup   writes provider.alretia with the Провод models and model "alretia/claude-opus-5",
//           keeping whatever else the file holds. No sign-in happens and no MCP entry is written.
// Its bytes are not the pinned helper's, so IxneMex's pinned-helper checks refuse it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

static class Program
{
    static readonly string[] Models = { "claude-opus-5", "gpt-5.6-sol", "claude-sonnet-5", "claude-opus-5.5", "claude-sonnet-5.5", "gpt-6-astra", "gpt-6.1-sol" };

    static int Main(string[] args)
    {
        var json = new JavaScriptSerializer();
        string home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string config = Path.Combine(string.IsNullOrWhiteSpace(home) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config") : home, "opencode", "opencode.jsonc");
        Dictionary<string, object> root;
        try { root = File.Exists(config) ? (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(config)) : new Dictionary<string, object>(); }
        catch (Exception) { return Fail(json, "CONFIGURATION_INVALID"); }
        object value;
        var provider = root.TryGetValue("provider", out value) ? value as Dictionary<string, object> : null;
        if (args.Length == 1 && args[0] == "status")
        {
            bool configured = provider != null && provider.ContainsKey("alretia");
            Console.WriteLine(configured
                ? json.Serialize(new { ok = true, command = "status", configured = true, configuration = new { agents = new[] { "opencode" } } })
                : json.Serialize(new { ok = true, command = "status", configured = false }));
            return 0;
        }
        if (args.Length == 1 && args[0] == "setup")
        {
            if (provider == null) { if (root.ContainsKey("provider")) return Fail(json, "CONFIGURATION_CONFLICT"); root["provider"] = provider = new Dictionary<string, object>(); }
            var models = new Dictionary<string, object>();
            foreach (var id in Models) models[id] = new Dictionary<string, object> { { "name", id } };
            provider["alretia"] = new Dictionary<string, object> { { "name", "Провод" }, { "models", models } };
            root["model"] = "alretia/" + Models[0];
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, json.Serialize(root));
            Console.WriteLine(json.Serialize(new { ok = true, command = "setup" }));
            return 0;
        }
        return Fail(json, "CONFIGURATION_INVALID");
    }

    static int Fail(JavaScriptSerializer json, string code)
    {
        Console.Error.WriteLine(json.Serialize(new { ok = false, error = new { code } }));
        return 1;
    }
}
