/*
 * Builds the in-memory library of IVA internals, props, layouts, presets, per-part defaults and
 * disabled parts. It loads them from the game database, part prefabs and cfg files under the user
 * preset folder, recording each bad definition or file in Errors instead of stopping. Read also
 * clears caches held by other integrations, so each catalog starts from a fresh load. Snapshot
 * joins a preset with its layout and validates it against a part and IVA. Document and Export
 * split a snapshot back into a layout plus a preset node, and Export also lists requirements and
 * writes the file.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using UnityEngine;
namespace UniversalIVAEditor {public sealed class Catalog{
 /// <summary>
 /// Keyed by the definition's own name or id, compared ordinally, so names differing only by case
 /// are separate entries.
 /// </summary>
 public readonly Dictionary<string,ConfigNode> Internals=new Dictionary<string,ConfigNode>(StringComparer.Ordinal),Props=new Dictionary<string,ConfigNode>(StringComparer.Ordinal),Layouts=new Dictionary<string,ConfigNode>(StringComparer.Ordinal),Presets=new Dictionary<string,ConfigNode>(StringComparer.Ordinal);
 public readonly Dictionary<string,string> Defaults=new Dictionary<string,string>(StringComparer.Ordinal),Sources=new Dictionary<string,string>(StringComparer.Ordinal);
 /// <summary>
 /// The conflict sets make a duplicated key stay removed for the rest of the load instead of
 /// letting a later copy win.
 /// </summary>
 public readonly List<string> Errors=new List<string>(); public readonly HashSet<string> Disabled=new HashSet<string>(StringComparer.Ordinal); readonly HashSet<string> conflicts=new HashSet<string>(StringComparer.Ordinal),defaultConflicts=new HashSet<string>(StringComparer.Ordinal),managedParts=new HashSet<string>(StringComparer.Ordinal),definitionIds=new HashSet<string>(StringComparer.Ordinal);
 public void AddDefinition(ConfigNode node,string source="memory")=>Definition(node,source);
 public static string UserDirectory=>Path.Combine(KSPUtil.ApplicationRootPath,"GameData/UniversalIVAEditor/UserPresets");
 /// <summary>
 /// The FreeIVA rules file and these cache clears run before anything is read, so a new catalog
 /// never mixes with data from a previous load.
 /// </summary>
 public static Catalog Read(){PreviewNeutralPose.ClearCache();MASBootstrap.ClearProfiles();FreeIvaPatchRules.Load(Path.Combine(KSPUtil.ApplicationRootPath,"GameData/UniversalIVAEditor/Compatibility/FreeIvaRules.cfg"));PropIntegration.ClearCache();var c=new Catalog();
  // Source urls are recorded under "INTERNAL:name" or "PROP:name"; Export later looks them up by
  // the same keys.
  foreach(string type in new[]{"INTERNAL","PROP"})foreach(var cfg in GameDatabase.Instance.GetConfigs(type)){string name=cfg.config.GetValue("name");if(!string.IsNullOrEmpty(name)){c.Add(type=="INTERNAL"?c.Internals:c.Props,type,name,cfg.config);c.Sources[type+":"+name]=cfg.url;}}
  // Prefab internals only fill names the database lacks. When both exist, the database copy is
  // kept and a differing signature is only logged.
  foreach(var model in PartLoader.Instance.internalParts)if(model?.internalConfig!=null){if(!c.Internals.ContainsKey(model.internalName))c.Internals[model.internalName]=Configuration.Copy(model.internalConfig);else if(Configuration.Signature(c.Internals[model.internalName])!=Configuration.Signature(model.internalConfig))Log.Info("Source definition differs from mutable prefab; using patched database IVA="+model.internalName+" database="+Configuration.Signature(c.Internals[model.internalName])+" prefab="+Configuration.Signature(model.internalConfig));}
  // Database entries under the user preset folder are skipped because that folder is read straight
  // from disk below; reading both would make every user definition a duplicate ID.
  foreach(string type in new[]{"UIVA_LAYOUT","UIVA_PRESET","UIVA_DEFAULT"})foreach(var cfg in GameDatabase.Instance.GetConfigs(type))if(!cfg.url.StartsWith("UniversalIVAEditor/UserPresets/",StringComparison.OrdinalIgnoreCase))c.Definition(cfg.config,cfg.url);
  // Files under the Active subfolder sort after all others and are otherwise ordered ordinally, so
  // active presets load last. A file that fails to parse adds one error and does not stop the
  // others.
  if(Directory.Exists(UserDirectory))foreach(string file in Directory.GetFiles(UserDirectory,"*.cfg",SearchOption.AllDirectories).OrderBy(x=>x.StartsWith(Path.Combine(UserDirectory,"Active")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)?1:0).ThenBy(x=>x,StringComparer.Ordinal)){try{var root=ConfigNode.Load(file);if(root==null)throw new FormatException("Cannot parse cfg");foreach(ConfigNode n in root.nodes)c.Definition(n,file);}catch(Exception e){c.Errors.Add(file+": "+e.Message);}}
  Log.Trace("Library loaded internals="+c.Internals.Count+" props="+c.Props.Count+" presets="+c.Presets.Count+" errors="+c.Errors.Count);return c;}
 /// <summary>
 /// INTERNAL and PROP keep the last definition loaded. For layouts and presets, a second definition
 /// removes both and blocks the key, so neither copy is usable.
 /// </summary>
 void Add(Dictionary<string,ConfigNode>map,string kind,string id,ConfigNode node){string key=kind+":"+id;
  if(conflicts.Contains(key))return;
  if(map.ContainsKey(id) && (kind=="INTERNAL"||kind=="PROP")){map[id]=Configuration.Copy(node);Log.Trace("Using last loaded asset definition: "+key);return;}
  if(map.ContainsKey(id)) {map.Remove(id);conflicts.Add(key);Errors.Add("Duplicate "+key);return;}map.Add(id,Configuration.Copy(node));}
 void Definition(ConfigNode n,string path){
  // A reused id is rejected across all three kinds, and any layout or preset already stored under
  // it is removed. A managed default replaces earlier unmanaged ones for that part and clears its
  // conflict mark. Two managed defaults, or an unmanaged one arriving after another default, drop
  // the part's default and mark it conflicting. The source path is stored only after the
  // definition is accepted.
  if(n.name=="UIVA_DISABLED"){Disabled.Add(Configuration.Required(n,"part"));return;}if(!(n.name=="UIVA_LAYOUT"||n.name=="UIVA_PRESET"||n.name=="UIVA_DEFAULT"))return;try{Configuration.Versioned(n);string id=n.GetValue("id");if(!definitionIds.Add(id)){Layouts.Remove(id);Presets.Remove(id);throw new FormatException("Duplicate definition ID: "+id);} if(n.name=="UIVA_LAYOUT")Add(Layouts,n.name,id,n);else if(n.name=="UIVA_PRESET")Add(Presets,n.name,id,n);else{string part=Configuration.Required(n,"part");string preset=Configuration.Required(n,"preset");bool managed=n.GetValue("managed")=="true";if(defaultConflicts.Contains(part)&&!managed)throw new FormatException("Conflicting defaults for "+part);if(Defaults.ContainsKey(part)&&!managed||managed&&managedParts.Contains(part)){Defaults.Remove(part);defaultConflicts.Add(part);throw new FormatException("Multiple defaults for "+part);}if(managed){managedParts.Add(part);defaultConflicts.Remove(part);}Defaults[part]=preset;}Sources[n.name+":"+id]=path;
  }catch(Exception e){Errors.Add(path+": "+e.Message);}}
 /// <summary>
 /// The snapshot copies the preset, renamed UIVA_SNAPSHOT. Any embedded layout is replaced by a
 /// copy of the referenced layout, then the result is validated before it is returned.
 /// </summary>
 public ConfigNode Snapshot(string presetId,string partName,int capacity,bool requireSeatCapacity=true){if(!Presets.TryGetValue(presetId,out var preset))throw new FormatException("Missing preset: "+presetId);if(Configuration.Required(preset,"part")!=partName)throw new FormatException("Preset targets another part");if(!Layouts.TryGetValue(Configuration.Required(preset,"layout"),out var layout))throw new FormatException("Missing layout");var snapshot=Configuration.Copy(preset);snapshot.name="UIVA_SNAPSHOT";snapshot.RemoveNodes("UIVA_LAYOUT");snapshot.AddNode(Configuration.Copy(layout));Validate(snapshot,partName,capacity,requireSeatCapacity);return snapshot;}
 /// <summary>
 /// The layout's internal must exist in Internals, and prop references are checked against the
 /// loaded Props names.
 /// </summary>
 public void Validate(ConfigNode snapshot,string partName,int capacity,bool requireSeatCapacity=true){if(Configuration.Required(snapshot,"part")!=partName)throw new FormatException("Snapshot targets another part");var layout=snapshot.GetNode("UIVA_LAYOUT")??throw new FormatException("Missing layout");if(!Internals.TryGetValue(Configuration.Required(layout,"internal"),out var iva))throw new FormatException("Missing IVA");Configuration.ValidateSnapshot(snapshot,iva,n=>Props.ContainsKey(n),capacity,requireSeatCapacity);}
 /// <summary>
 /// Reverses Snapshot: a layout node plus a UIVA_PRESET that refers to it by id, with ownsIVA
 /// removed.
 /// </summary>
 public static ConfigNode Document(ConfigNode snapshot){var doc=new ConfigNode();doc.AddNode(Configuration.Copy(snapshot.GetNode("UIVA_LAYOUT")));var preset=Configuration.Copy(snapshot);preset.RemoveValues("ownsIVA");preset.name="UIVA_PRESET";preset.RemoveNodes("UIVA_LAYOUT");preset.SetValue("layout",snapshot.GetNode("UIVA_LAYOUT").GetValue("id"),true);doc.AddNode(preset);return doc;}
 /// <summary>
 /// Worked example: "../con." becomes "con.", is trimmed to "con", gains ".cfg", and as a reserved
 /// device name ends as "preset-con.cfg". Input that is empty after trimming becomes "my-iva.cfg".
 /// </summary>
 public static string NormalizeFilename(string name){name=Path.GetFileName(name??"").Trim();foreach(char bad in Path.GetInvalidFileNameChars())name=name.Replace(bad,'_');name=name.TrimEnd('.',' ');if(string.IsNullOrWhiteSpace(name))name="my-iva";if(!name.EndsWith(".cfg",StringComparison.OrdinalIgnoreCase))name+=".cfg";if(new[]{"CON","PRN","AUX","NUL","COM1","LPT1"}.Contains(Path.GetFileNameWithoutExtension(name).ToUpperInvariant()))name="preset-"+name;return name;}
 /// <summary>
 /// Builds the same layout-and-preset pair as Document, then adds UIVA_REQUIREMENTS. It reloads the
 /// catalog to list every distinct prop named in the layout's PROP_ADD nodes and the IVA's own PROP
 /// nodes, with each prop's source url and integration requirements.
 /// </summary>
 public static void Export(ConfigNode snapshot,string filename){snapshot=MASBootstrap.ForSave(snapshot,PresetStore.Library,null);filename=NormalizeFilename(filename);var layout=snapshot.GetNode("UIVA_LAYOUT")??throw new FormatException("Missing layout");var doc=new ConfigNode();doc.AddNode(Configuration.Copy(layout));var preset=Configuration.Copy(snapshot);preset.RemoveValues("ownsIVA");preset.name="UIVA_PRESET";preset.RemoveNodes("UIVA_LAYOUT");preset.SetValue("layout",Configuration.Required(layout,"id"),true);doc.AddNode(preset);var requirements=doc.AddNode("UIVA_REQUIREMENTS");requirements.AddValue("internal",Configuration.Required(layout,"internal"));var catalog=Read();catalog.Internals.TryGetValue(layout.GetValue("internal"),out var iva);foreach(string prop in layout.GetNodes("PROP_ADD").Concat(iva?.GetNodes("PROP")??new ConfigNode[0]).Select(n=>n.GetValue("name")).Distinct()){var node=requirements.AddNode("PROP");node.AddValue("name",prop);if(catalog.Sources.TryGetValue("PROP:"+prop,out string propSource))node.AddValue("source",propSource);if(catalog.Props.TryGetValue(prop,out var define))foreach(var requirement in PropIntegration.Requirements(define))node.AddNode(requirement);}if(catalog.Sources.TryGetValue("INTERNAL:"+layout.GetValue("internal"),out string source))requirements.AddValue("source",source);
  // Writes into the user folder root rather than Active, then invalidates the preset store and
  // refreshes Reviva so they pick up the new file.
  Directory.CreateDirectory(UserDirectory);PresetStore.AtomicWrite(Path.Combine(UserDirectory,filename),Configuration.FileText(doc));PresetStore.Invalidate();RevivaIntegration.Refresh();}}}
