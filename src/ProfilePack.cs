/*
 * Builds a per-profile workspace folder from files embedded in the assembly, and checks an
 * existing folder against a JSON marker manifest. Prepare collects the profile's resources plus
 * the common ones. For the video profile it first checks the SHA-256 of a helper executable and
 * then adds a generated config. It then either accepts a matching earlier video folder or calls
 * PrepareFiles, and passes the file set to GlobalSkills.Install. PrepareFiles validates the target
 * and every relative name and refuses reparse points on the paths. It then either verifies an
 * existing folder against the marker or writes a staging folder beside the target and moves it
 * into place.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace IxneMex
{
    public static class ProfilePack
    {
        /// <summary>
        /// ValidateProfile accepts only these ids; Labels holds one entry per id in the same order.
        /// </summary>
        public static readonly string[] Ids = new[] { "developer", "analyst", "designer", "manager", "video" };
        public static readonly string[] Labels = new[] { "Разработка", "Аналитика", "Дизайн", "Управление", "Видео" };
        /// <summary>
        /// Shape of the marker file: Version must be 1, and Hashes maps each relative file path to
        /// its lowercase hex SHA-256.
        /// </summary>
        public sealed class Manifest { public int Version; public string Profile; public System.Collections.Generic.Dictionary<string,string> Hashes; }
        /// <summary>
        /// The marker sits in the target root, and PrepareFiles refuses any package file with this
        /// name.
        /// </summary>
        const string Marker = ".alretia-profile.json";
        static void ValidateProfile(string id) { if (Array.IndexOf(Ids, id) < 0) throw new InvalidOperationException("Неизвестное направление."); }
        /// <summary>
        /// BitConverter yields "AB-CD-…"; removing dashes and lowercasing gives 64 hex characters.
        /// </summary>
        static string Hash(byte[] bytes) { using (var sha=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// Walks from the full path up to the root and throws if any existing element is a reparse
        /// point; missing elements are skipped, so it can run before folders are created.
        /// </summary>
        static void NoLinks(string path)
        {
            for (var p=Path.GetFullPath(path);!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p))
                if ((Directory.Exists(p)||File.Exists(p)) && (File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Папка содержит ссылку. Выберите обычную локальную папку.");
        }
        /// <summary>
        /// Rejects empty or rooted names and any colon, which covers drive letters. Per segment it
        /// rejects empty ones (doubled or edge slashes), ".", "..", trailing dots or spaces and
        /// invalid characters. So "docs/a.md" becomes "docs\a.md" on Windows, while "a/../b"
        /// throws.
        /// </summary>
        static string Relative(string name)
        {
            if (string.IsNullOrEmpty(name)||Path.IsPathRooted(name)||name.IndexOf(':')>=0) throw new InvalidOperationException("Недопустимый путь пакета.");
            var parts=name.Replace('\\','/').Split('/'); foreach(var p in parts) if(p.Length==0||p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new InvalidOperationException("Недопустимый путь пакета.");
            return name.Replace('/', Path.DirectorySeparatorChar);
        }
        public static string DefaultTarget(string id)
        {
            ValidateProfile(id);
            // The video profile goes to a fixed folder under My Videos; the others go to a per-id
            // subfolder under Documents.
            return id=="video" ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),"Alretia Studio") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Alretia Workspaces",id);
        }
        public static string VideoConfig(string helper)
        {
            // Serializes a local command entry whose command array is the helper path followed by
            // "mcp", with an empty PSModulePath.
            return new JavaScriptSerializer().Serialize(new { mcp=new { alretia=new { type="local", command=new[]{helper,"mcp"}, enabled=true, environment=new System.Collections.Generic.Dictionary<string,string>{{"PSModulePath",""},{"ALRETIA_TOKEN_STORAGE","file"}}, timeout=60000 } } });
        }
        /// <summary>
        /// Returns true only when PrepareFiles created a new folder; it returns false when an
        /// existing or earlier video folder was accepted.
        /// </summary>
        public static bool Prepare(string id,string target)
        {
            ValidateProfile(id);
            // Keys compare case-insensitively, so a name present in both the profile and the
            // common set makes Add throw.
            var files=new System.Collections.Generic.Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase); var asm=System.Reflection.Assembly.GetExecutingAssembly();
            foreach(var resource in asm.GetManifestResourceNames())
            {
                const string common="AlretiaToolkit/common/";string prefix="AlretiaToolkit/profiles/"+id+"/";
                // The profile prefix is checked first; resources under neither prefix are ignored.
                string relative=resource.StartsWith(prefix,StringComparison.Ordinal)?resource.Substring(prefix.Length):resource.StartsWith(common,StringComparison.Ordinal)?resource.Substring(common.Length):null;
                if(relative!=null) using(var s=asm.GetManifestResourceStream(resource)) using(var m=new MemoryStream()){s.CopyTo(m);files.Add(relative,m.ToArray());}
            }
            if(files.Count==0||!files.ContainsKey("AGENTS.md")) throw new InvalidOperationException("В этой сборке отсутствует пакет направления.");
            if(id=="video")
            {
                var helper=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Alretia","OpenCodeSetup","0.1.0","helper","alretia.exe");
                // A missing helper or a hash differing from the fixed value stops the video setup
                // before any file is written.
                NoLinks(helper); if(!File.Exists(helper)||Hash(File.ReadAllBytes(helper))!="a70d232f99246f9c5e75b2c0568ce7bcc19916d333cbbdaacbbd968ddfebf0c9") throw new InvalidOperationException("Для видео сначала завершите установку подключения к Проводу: нужен проверенный компонент CLI.");
                // Added after the helper check, so the config hash depends on the helper path on
                // this machine.
                files.Add(".opencode/opencode.jsonc",System.Text.Encoding.UTF8.GetBytes(VideoConfig(helper)));
            }
            // A recognised earlier video folder is left untouched and PrepareFiles is skipped.
            if(id=="video" && Directory.Exists(target) && KnownLegacyVideo(target,files)) { GlobalSkills.Install(id,target,files, GlobalSkills.ConfigDirectory()); return false; }
            var created=PrepareFiles(id,target,files);
            GlobalSkills.Install(id,target,files, GlobalSkills.ConfigDirectory());
            return created;
        }
        /// <summary>
        /// Returns false when there is no marker, the marker is unreadable or the hash table
        /// resource is missing. Returns true only if the marker lists exactly the embedded table's
        /// entries with equal hashes. A matching entry whose file is missing throws instead of
        /// returning false.
        /// </summary>
        static bool KnownLegacyVideo(string target,System.Collections.Generic.Dictionary<string,byte[]> current)
        {
            NoLinks(target);var marker=Path.Combine(target,Marker);NoLinks(marker);if(!File.Exists(marker))return false;Manifest m;try{m=new JavaScriptSerializer().Deserialize<Manifest>(File.ReadAllText(marker));}catch{return false;}
            System.Collections.Generic.Dictionary<string,string> legacy;using(var resource=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AlretiaToolkit/video-legacy-hashes.json")){if(resource==null)return false;using(var r=new StreamReader(resource))legacy=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,string>>(r.ReadToEnd());}
            // The config entry is replaced with the hash of the freshly generated config, because
            // that file embeds the helper path.
            legacy[".opencode/opencode.jsonc"]=Hash(current[".opencode/opencode.jsonc"]);
            if(m==null||m.Version!=1||m.Profile!="video"||m.Hashes==null||m.Hashes.Count!=legacy.Count) return false;
            string h;foreach(var entry in legacy){ if(!m.Hashes.TryGetValue(entry.Key,out h)||h!=entry.Value)return false;
                var file=Path.Combine(target,Relative(entry.Key));NoLinks(file);if(!File.Exists(file))throw new InvalidOperationException("В прежней мастерской отсутствует файл. Её содержимое сохранено.");}
            return true;
        }
        public static bool PrepareFiles(string id,string target,System.Collections.Generic.Dictionary<string,byte[]> files)
        {
            ValidateProfile(id);
            // UNC paths and, on Windows, roots shorter than "C:\" are refused, so only local paths
            // get through.
            if(string.IsNullOrWhiteSpace(target)||!Path.IsPathRooted(target)||target.Replace('/','\\').StartsWith("\\\\",StringComparison.Ordinal)||Path.DirectorySeparatorChar=='\\'&&Path.GetPathRoot(target).Length<3)
                throw new InvalidOperationException("Укажите абсолютный путь локальной рабочей папки.");
            // Trailing separators are trimmed so "C:\Work\" and "C:\Work" compare alike.
            target=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            // "C:\" trims to "C:", which equals its trimmed root, so a drive root is refused.
            if(string.Equals(target,Path.GetPathRoot(target).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Выберите отдельную рабочую папку.");
            NoLinks(target);
            var normalized=new System.Collections.Generic.Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);var hashes=new System.Collections.Generic.Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // Names are normalised before hashing. Two keys that normalise alike, such as "a/b"
            // and "a\b", make Add throw.
            foreach(var item in files){var rel=Relative(item.Key);if(string.Equals(rel,Marker,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Конфликт маркера пакета.");normalized.Add(rel,item.Value);hashes.Add(rel,Hash(item.Value));}
            if(normalized.Count==0)throw new InvalidOperationException("Пустой пакет направления.");
            var marker=Path.Combine(target,Marker);
            if(Directory.Exists(target))
            {
                // An existing folder is accepted only if it carries a marker for the same profile
                // and the same file hashes, and every file still exists. File contents are not
                // re-read. Nothing is written, and the result is false.
                NoLinks(marker);if(!File.Exists(marker))throw new InvalidOperationException("Папка уже существует и не принадлежит этому направлению. Выберите новую папку.");
                Manifest installed;try{installed=new JavaScriptSerializer().Deserialize<Manifest>(File.ReadAllText(marker));}catch{throw new InvalidOperationException("Маркер направления повреждён. Файлы сохранены.");}
                if(installed==null||installed.Version!=1||installed.Profile!=id||installed.Hashes==null||installed.Hashes.Count!=hashes.Count)throw new InvalidOperationException("Папка создана другим пакетом. Выберите новую папку.");
                foreach(var expected in hashes){string value;if(!installed.Hashes.TryGetValue(expected.Key,out value)||value!=expected.Value)throw new InvalidOperationException("Пакет направления изменился. Для новой версии выберите новую папку; текущая сохранена.");
                    var p=Path.Combine(target,expected.Key);NoLinks(p);if(!File.Exists(p))throw new InvalidOperationException("Состав папки изменён. Для нового комплекта выберите новую папку; текущая сохранена.");}
                return false;
            }
            if(File.Exists(target))throw new InvalidOperationException("По этому пути уже существует файл.");
            // The parent is checked again after CreateDirectory, in case creation went through a
            // link.
            var parent=Path.GetDirectoryName(target);NoLinks(parent);Directory.CreateDirectory(parent);NoLinks(parent);
            // Staging sits in the same parent, so the final Directory.Move is a rename on the same
            // volume.
            var staging=Path.Combine(parent,".alretia-stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
            try
            {
                foreach(var item in normalized)
                {
                    var p=Path.Combine(staging,item.Key);Directory.CreateDirectory(Path.GetDirectoryName(p));
                    // CreateNew throws if the file already exists instead of overwriting it.
                    using(var stream=new FileStream(p,FileMode.CreateNew,FileAccess.Write,FileShare.None))stream.Write(item.Value,0,item.Value.Length);
                }
                // The marker is written last, as UTF-8 without a byte order mark.
                File.WriteAllText(Path.Combine(staging,Marker),new JavaScriptSerializer().Serialize(new Manifest{Version=1,Profile=id,Hashes=hashes}),new UTF8Encoding(false));
                // The paths are checked again just before the move; Directory.Move fails if the
                // target appeared meanwhile.
                NoLinks(target);NoLinks(parent);Directory.Move(staging,target);return true;
            }
            finally{if(Directory.Exists(staging)){NoLinks(staging);Directory.Delete(staging,true);}}
        }
    }
}
