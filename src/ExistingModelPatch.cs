/*
 * Edits a JSON configuration text in place without reformatting it. A strict Reader parses the
 * text into Nodes that record each value's start and end offsets, and At walks a key path through
 * them. Apply and RepairMcp then splice replacement text at those offsets. Object and Matches
 * reparse with JavaScriptSerializer to read values and to confirm an edit took effect, and Apply
 * checks its own result with Matches before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace IxneMex{
public static class ExistingModelPatch{
 /// <summary>
 /// The strict Reader runs first, so duplicate keys, trailing content or a non-object root throw
 /// before the looser serializer parses. The leading BOM is trimmed to match Reader, which skips
 /// one at offset 0.
 /// </summary>
 public static Dictionary<string,object> Object(string text){new Reader(text).Root();var serializer=new JavaScriptSerializer{MaxJsonLength=1048576,RecursionLimit=64};return serializer.DeserializeObject(text.TrimStart('\uFEFF')) as Dictionary<string,object>;}
 /// <summary>
 /// When the slice at mcp.alretia already equals the serialized local entry, the text is returned
 /// unchanged, so a repeat call does nothing. Otherwise the entry is replaced only if it holds
 /// exactly the expected remote fields and a three-field oauth block. An equal entry with different
 /// spacing fails that check and throws. Any failure, including a missing key or a bad cast,
 /// surfaces as MCP_CONFIGURATION_UNSUPPORTED.
 /// </summary>
 public static string RepairMcp(string text,string helper){try{if(text.Length>1048576||!Path.IsPathRooted(helper))throw new InvalidOperationException();var root=new Reader(text).Root();var target=At(root,"mcp","alretia");var values=(Dictionary<string,object>)((Dictionary<string,object>)Object(text)["mcp"])["alretia"];var serializer=new JavaScriptSerializer();var repaired=serializer.Serialize(new{type="local",command=new[]{helper,"mcp"},enabled=true,environment=new Dictionary<string,string>{{"PSModulePath",""},{"ALRETIA_TOKEN_STORAGE","file"}},timeout=60000});if(text.Substring(target.Start,target.End-target.Start)==repaired)return text;if(values.Keys.Any(k=>!new[]{"type","url","enabled","oauth"}.Contains(k))||(string)values["type"]!="remote"||(string)values["url"]!="https://api.service.example/mcp"||!(bool)values["enabled"])throw new InvalidOperationException();var oauth=(Dictionary<string,object>)values["oauth"];if(oauth.Count!=3||(string)oauth["clientId"]!="https://api.service.example/.well-known/oauth-client/service-cli-mcp.json"||(string)oauth["scope"]!="mcp:tools offline_access"||(string)oauth["redirectUri"]!="http://127.0.0.1:19876/mcp/oauth/callback")throw new InvalidOperationException();return text.Substring(0,target.Start)+repaired+text.Substring(target.End);}catch{throw new InvalidOperationException("MCP_CONFIGURATION_UNSUPPORTED");}}
 /// <summary>
 /// Ids must number 1 to 64, each up to 200 characters and starting with a letter or digit, and
 /// defaultId must be among them. Only ids absent from provider.alretia.models are inserted, each
 /// as "id":{"name":"id"}, and existing entries are left untouched.
 /// </summary>
 public static string Apply(string text,string[] ids,string defaultId){try{if(text.Length>1048576||ids.Length<1||ids.Length>64||!ids.Contains(defaultId)||ids.Any(id=>!Regex.IsMatch(id,"^[a-zA-Z0-9][a-zA-Z0-9._-]{0,199}$")))throw new InvalidOperationException();var root=new Reader(text).Root();var model=At(root,"model");var models=At(root,"provider","alretia","models");if(model.Kind!='"'||models.Kind!='{')throw new InvalidOperationException();var serializer=new JavaScriptSerializer();var insertions=new List<string>();foreach(var id in ids){if(!models.Fields.ContainsKey(id))insertions.Add(serializer.Serialize(id)+":"+serializer.Serialize(new Dictionary<string,string>{{"name",id}}));}
  // Edits are applied from the highest offset down so the earlier splice's offsets stay valid. The
  // insertion lands at models.End-1, the closing brace, with a leading comma only when models
  // already has fields. For example, {"a":{}} plus id b becomes {"a":{},"b":{"name":"b"}}.
  var edits=new List<Tuple<int,int,string>>{Tuple.Create(model.Start,model.End-model.Start,serializer.Serialize("alretia/"+defaultId))};if(insertions.Count>0)edits.Add(Tuple.Create(models.End-1,0,(models.Fields.Count>0?",":"")+String.Join(",",insertions.ToArray())));foreach(var edit in edits.OrderByDescending(e=>e.Item1))text=text.Substring(0,edit.Item1)+edit.Item3+text.Substring(edit.Item1+edit.Item2);if(!Matches(text,ids,defaultId))throw new InvalidOperationException();return text;}catch{throw new InvalidOperationException("EXISTING_CONFIGURATION_UNSUPPORTED");}}
 /// <summary>
 /// A missing key or a wrong type throws inside the try and yields false instead of an exception.
 /// </summary>
 public static bool Matches(string text,string[] ids,string defaultId){try{var root=Object(text);var models=(Dictionary<string,object>)((Dictionary<string,object>)((Dictionary<string,object>)root["provider"])["alretia"])["models"];return (string)root["model"]=="alretia/"+defaultId&&ids.All(models.ContainsKey);}catch{return false;}}
 /// <summary>
 /// BitConverter yields dash-separated pairs such as "AB-CD", so removing the dashes leaves 64
 /// uppercase hex characters.
 /// </summary>
 public static string Hash(byte[] value){using(var hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(value)).Replace("-","");}
 /// <summary>
 /// The file must still equal expected both before the temp write and after beforeCommit. After the
 /// replace, the backup must equal expected and the target must equal updated. The temp file gets
 /// the original's ACL where the platform has ACLs, and finally deletes any leftover temp. Null means nothing needed writing.
 /// </summary>
 public static string WritePreserving(string path,byte[] expected,byte[] updated,Action beforeCommit=null){SafeFiles.NoLinks(path);if(!File.ReadAllBytes(path).SequenceEqual(expected))throw new InvalidOperationException("EXISTING_CONFIGURATION_CHANGED");if(expected.SequenceEqual(updated))return null;if((File.GetAttributes(path)&FileAttributes.ReadOnly)!=0)throw new InvalidOperationException("EXISTING_CONFIGURATION_READ_ONLY");var temp=path+".alretia-models-"+Guid.NewGuid().ToString("N")+".tmp";var backup=path+".alretia-models-backup-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N");try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(updated,0,updated.Length);stream.Flush(true);}SafeFiles.CopyAccessControl(path,temp);if(beforeCommit!=null)beforeCommit();SafeFiles.NoLinks(path);if(!File.ReadAllBytes(path).SequenceEqual(expected))throw new InvalidOperationException("EXISTING_CONFIGURATION_CHANGED");File.Replace(temp,path,backup,false);if(!File.ReadAllBytes(backup).SequenceEqual(expected))throw new InvalidOperationException("EXISTING_CONFIGURATION_CHANGED");if(!File.ReadAllBytes(path).SequenceEqual(updated))throw new InvalidOperationException("EXISTING_CONFIGURATION_CHANGED");return backup;}finally{if(File.Exists(temp)){SafeFiles.NoLinks(temp);File.Delete(temp);}}}
 /// <summary>
 /// Start is the offset of the value's first character and End the offset just past its last. Kind
 /// is that first character: '{' object, '"' string, '[' array, anything else a literal or number.
 /// Fields is set only for objects.
 /// </summary>
 private sealed class Node{public int Start,End;public char Kind;public Dictionary<string,Node> Fields;}
 /// <summary>
 /// at is the one cursor shared by every parse method, and each step advances it past what it
 /// consumed.
 /// </summary>
 private sealed class Reader{private readonly string text;private int at;public Reader(string value){text=value;}
  /// <summary>
  /// A BOM counts as whitespace only at offset 0.
  /// </summary>
  private void Space(){while(at<text.Length&&(Char.IsWhiteSpace(text[at])||(at==0&&text[at]=='\uFEFF')))at++;}
  private void Need(char value){Space();if(at>=text.Length||text[at++]!=value)throw new InvalidOperationException();}
  /// <summary>
  /// Scanning skips the character after each backslash so an escaped quote does not end the string.
  /// The quoted slice is then decoded by the serializer to resolve escapes.
  /// </summary>
  private string String(){Space();var start=at;Need('"');while(at<text.Length){char c=text[at++];if(c=='\\'){if(at>=text.Length)throw new InvalidOperationException();at++;}else if(c=='"')return new JavaScriptSerializer().Deserialize<string>(text.Substring(start,at-start));}throw new InvalidOperationException();}
  /// <summary>
  /// Nesting deeper than 48 throws, and a duplicate key in one object throws, so each key path
  /// resolves to a single span. Arrays keep no children. A scalar runs until whitespace, a comma or
  /// a closing bracket, and must be true, false, null or a JSON number, so "01" or "1." throws.
  /// </summary>
  private Node Value(int depth){if(depth>48)throw new InvalidOperationException();Space();if(at>=text.Length)throw new InvalidOperationException();var node=new Node{Start=at,Kind=text[at]};if(text[at]=='{'){at++;node.Fields=new Dictionary<string,Node>(StringComparer.Ordinal);Space();if(at<text.Length&&text[at]=='}')at++;else while(true){var key=String();Need(':');var child=Value(depth+1);if(node.Fields.ContainsKey(key))throw new InvalidOperationException();node.Fields.Add(key,child);Space();if(at<text.Length&&text[at]=='}'){at++;break;}Need(',');}}else if(text[at]=='['){at++;Space();if(at<text.Length&&text[at]==']')at++;else while(true){Value(depth+1);Space();if(at<text.Length&&text[at]==']'){at++;break;}Need(',');}}else if(text[at]=='"')String();else{var token=at;while(at<text.Length&&!Char.IsWhiteSpace(text[at])&&",]}".IndexOf(text[at])<0)at++;var scalar=text.Substring(token,at-token);if(scalar!="true"&&scalar!="false"&&scalar!="null"&&!Regex.IsMatch(scalar,"^-?(0|[1-9][0-9]*)(\\.[0-9]+)?([eE][+-]?[0-9]+)?$"))throw new InvalidOperationException();}node.End=at;return node;}
  /// <summary>
  /// The whole text must be one object followed only by whitespace.
  /// </summary>
  public Node Root(){var node=Value(0);Space();if(at!=text.Length||node.Kind!='{')throw new InvalidOperationException();return node;}}
 /// <summary>
 /// Throws when a step lands on a non-object or a missing key; otherwise returns the Node of the
 /// last key.
 /// </summary>
 private static Node At(Node node,params string[] path){foreach(var name in path){if(node.Fields==null||!node.Fields.TryGetValue(name,out node))throw new InvalidOperationException();}return node;}
}
}
