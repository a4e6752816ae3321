/*
 * Supports IVA switching. ProviderRegistry keeps one instance per exact type in a list, and
 * RevivaListTransaction swaps a list's contents and restores them if applying fails. RevivaChoices
 * turns a catalog's presets for a part into choices with content-deduplicated entries, unique
 * titles and keys derived from the preset source. It also builds the SUBTYPE nodes that select an
 * internal through ModuleIVASwitch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UniversalIVAEditor;public static class ProviderRegistry{
 public static object AddMissing(IList list,Type type,Func<object>create){
  // Matching uses the exact runtime type, so a subclass instance does not count, and null entries
  // are ignored.
  var existing=list.Cast<object>().FirstOrDefault(value=>value?.GetType()==type);if(existing!=null)return existing;
  var value=create();if(value==null||value.GetType()!=type)throw new InvalidOperationException("Adapter factory returned incompatible instance");
  list.Add(value);return value;
 }
}
public static class RevivaListTransaction{
 public static void Commit(IList target,IList staged,Action apply,Action rollback){
  // An empty staging list is rejected before the target is touched.
  if(staged.Count==0)throw new FormatException("An IVA switch must retain at least one subtype");
  // Both lists are copied first, so clearing the target cannot lose the values being applied.
  var originalValues=target.Cast<object>().ToArray();var stagedValues=staged.Cast<object>().ToArray();
  try{target.Clear();foreach(var value in stagedValues)target.Add(value);apply();}
  catch{target.Clear();foreach(var value in originalValues)target.Add(value);rollback();throw;}
 }
}
public sealed class RevivaChoice{public string Key,Title,Signature,Source;public ConfigNode Snapshot;public readonly List<string>Aliases=new List<string>();}
public static class RevivaChoices{
 public const string Prefix="UIVA_",None="UIVA_NONE";
 public static bool Owned(string key){return key!=null&&key.StartsWith(Prefix,StringComparison.Ordinal);}
 public static string Key(string part,string source,string id){
  // Keeping only the text after the user-presets folder makes the key independent of where the
  // install lives. The id is added only for presets with no file, so file keys do not depend on
  // the preset id.
  source=(source??"").Replace('\\','/');const string marker="UniversalIVAEditor/UserPresets/";var at=source.IndexOf(marker,StringComparison.OrdinalIgnoreCase);if(at>=0)source=source.Substring(at+marker.Length);
  var node=new ConfigNode("CHOICE");node.AddValue("part",part);node.AddValue("source",source.ToLowerInvariant());if(string.IsNullOrEmpty(source)||source=="memory")node.AddValue("id",id);
  return Prefix+Configuration.Signature(node);
 }
 public static string Content(ConfigNode snapshot){
  // Identity and metadata values are stripped, so presets with the same content produce the same
  // signature.
  var node=Configuration.Copy(snapshot);node.name="CONTENT";foreach(var key in new[]{"version","id","part","title","author","description","layout","ownsIVA"})node.RemoveValues(key);
  var layout=node.GetNode("UIVA_LAYOUT");layout?.RemoveValues("id");layout?.RemoveValues("version");return Configuration.Signature(node);
 }
 public static List<RevivaChoice>Build(Catalog catalog,string part,int capacity,Action<string>warning=null){
  var choices=new List<RevivaChoice>();var titles=new HashSet<string>(StringComparer.Ordinal);
  // Presets outside an /Active/ folder sort first, then by source and id, so the first of any
  // duplicates kept is the unmanaged one.
  foreach(var entry in catalog.Presets.Where(e=>e.Value.GetValue("part")==part).OrderBy(e=>Managed(catalog,e.Key)?1:0).ThenBy(e=>Source(catalog,e.Key),StringComparer.Ordinal).ThenBy(e=>e.Key,StringComparer.Ordinal)){
   try{
    var snapshot=catalog.Snapshot(entry.Key,part,capacity,true);var source=Source(catalog,entry.Key);
    // When several presets for this part come from one source, the id is appended so their keys
    // differ.
    var sameSource=catalog.Presets.Count(e=>Source(catalog,e.Key)==source&&e.Value.GetValue("part")==part)>1;
    var key=Key(part,sameSource?source+"#"+entry.Key:source,entry.Key);var signature=Content(snapshot);
    var duplicate=choices.FirstOrDefault(e=>e.Signature==signature);
    // A preset whose content matches an earlier choice is not added again; its key becomes an
    // alias of that choice.
    if(duplicate!=null){if(duplicate.Key!=key)duplicate.Aliases.Add(key);continue;}
    var title=snapshot.GetValue("title");if(string.IsNullOrWhiteSpace(title)&&!Managed(catalog,entry.Key)&&source!="memory")title=System.IO.Path.GetFileNameWithoutExtension(source.Replace('\\','/'));
    // Without a title the part name plus the next index is used; for example, part "mk1" with two
    // choices becomes "mk13". Repeated titles then get " (2)", " (3)" and so on.
    if(string.IsNullOrWhiteSpace(title))title=part+(choices.Count+1);
    var unique=title;for(var i=2;!titles.Add(unique);i++)unique=title+" ("+i+")";
    choices.Add(new RevivaChoice{Key=key,Title=unique,Signature=signature,Snapshot=snapshot,Source=source});
   }catch(Exception exception){warning?.Invoke("Reviva preset "+entry.Key+": "+exception.Message);}
  }
  return choices;
 }
 /// <summary>
 /// Presets with no recorded source are reported as "memory".
 /// </summary>
 static string Source(Catalog catalog,string id){string source;return catalog.Sources.TryGetValue("UIVA_PRESET:"+id,out source)?source:"memory";}
 static bool Managed(Catalog catalog,string id){return Source(catalog,id).Replace('\\','/').IndexOf("/Active/",StringComparison.OrdinalIgnoreCase)>=0;}
 public static ConfigNode Subtype(string key,string title,string internalName){
  var node=new ConfigNode("SUBTYPE");node.AddValue("name",key);node.AddValue("title",title);node.AddValue("descriptionSummary",title);
  // The title also serves as the summary, and the MODULE entry points ModuleIVASwitch at the given
  // internal name.
  var module=node.AddNode("MODULE");module.AddNode("IDENTIFIER").AddValue("name","ModuleIVASwitch");module.AddNode("DATA").AddValue("internalName",internalName);
  return node;
 }
}
