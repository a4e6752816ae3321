/*
 * Connects the editor's IVA presets to Reviva's IVA switch and B9PartSwitch through reflection and
 * Harmony patches. Install resolves the needed types, fields and methods, then patches B9's prefab
 * lookup, load and start, Part module loading and Reviva's internal-name methods. EnsurePart gives
 * crewed parts a Reviva module and an "IVASwitch" B9 switcher, and Sync rebuilds that switcher's
 * subtype list to mirror the part's preset choices. The Reviva postfixes turn a selected subtype
 * key into an internal name or an empty interior, and they reset RuntimeState when the config
 * changes. Reflected members, a per-part-name cache of choices and the ready, refreshing and
 * adding flags are shared static state.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace UniversalIVAEditor{
public static class RevivaIntegration{
 /// <summary>
 /// Instance members of any visibility; the static StructuralTankType property is looked up with
 /// its own flags.
 /// </summary>
 const BindingFlags Flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance;
 /// <summary>
 /// Keyed by partInfo.name and filled lazily by Choices; only Invalidate clears it, so library
 /// edits are not seen until then.
 /// </summary>
 static readonly Dictionary<string,List<RevivaChoice>> choices=new Dictionary<string,List<RevivaChoice>>(StringComparer.Ordinal);
 /// <summary>
 /// Lets Report log each distinct message once; Diagnostics lists the first 20 in ordinal order.
 /// </summary>
 static readonly HashSet<string> reported=new HashSet<string>(StringComparer.Ordinal);
 static Type revivaType,switchType,subtypeType,modifierType;
 static FieldInfo needUpdate,updateConfig;
 static PropertyInfo structuralTank;
 static FieldInfo internalName,subtypes,moduleID,subtypeName,subtypeTitle,currentIndex;
 static MethodInfo setupSubtype,setupGUI,updateWindow;
 /// <summary>
 /// ready is set only after every lookup and patch succeeded; refreshing blocks reentry into
 /// Refresh; adding makes Guard ignore hooks that fire while EnsurePart is adding modules.
 /// </summary>
 static bool ready,refreshing,adding;
 public static bool Installed{get;private set;}
 public static bool Available=>ready;
 public static string Status{get;private set;}="Reviva not installed";
 public static string Diagnostics=>Status+"\n"+string.Join("\n",reported.OrderBy(x=>x,StringComparer.Ordinal).Take(20));
 /// <summary>
 /// Returns the first loaded assembly's type with that full name, or null when none defines it.
 /// </summary>
 static Type Find(string name)=>AssemblyLoader.loadedAssemblies.Select(a=>a.assembly.GetType(name)).FirstOrDefault(t=>t!=null);
 /// <summary>
 /// Walks up the base chain to the first declaration of name and throws if it is abstract or
 /// bodiless, or if no type declares it, so every patch target has code.
 /// </summary>
 static MethodInfo Implemented(Type type,string name){
  for(var t=type;t!=null;t=t.BaseType){
   var m=t.GetMethod(name,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly);
   if(m!=null){if(m.IsAbstract||m.GetMethodBody()==null)throw new MissingMethodException("No implemented method: "+t.FullName+"."+name);return m;}
  }
  throw new MissingMethodException(type.FullName,name);
 }
 static HarmonyMethod Hook(string name)=>new HarmonyMethod(typeof(RevivaIntegration),name);
 static void Report(string message){ if(reported.Add(message))Log.Info(message); }
 /// <summary>
 /// Both caches empty: choices are rebuilt on next lookup and old messages can log again.
 /// </summary>
 public static void Invalidate(){choices.Clear();reported.Clear();}
 public static void Install(Harmony harmony){
  revivaType=Find("Reviva.ModuleIVASwitch");
  Installed=revivaType!=null;
  // Without Reviva nothing is patched and Status keeps its default text.
  if(!Installed)return;
  try{
   switchType=Find("B9PartSwitch.ModuleB9PartSwitch");
   if(switchType==null)throw new MissingMemberException("B9PartSwitch.ModuleB9PartSwitch");
   subtypeType=switchType.Assembly.GetType("B9PartSwitch.PartSubtype",true);
   modifierType=switchType.Assembly.GetType("B9PartSwitch.ModuleModifierInfo",true);
   structuralTank=switchType.Assembly.GetType("B9PartSwitch.B9TankSettings",true).GetProperty("StructuralTankType",BindingFlags.Static|BindingFlags.Public);
   updateConfig=revivaType.GetField("updateConfig",Flags);needUpdate=revivaType.GetField("needUpdate",Flags);
   internalName=revivaType.GetField("internalName",Flags);subtypes=switchType.GetField("subtypes",Flags);
   moduleID=switchType.GetField("moduleID",Flags);subtypeName=subtypeType.GetField("subtypeName",Flags);
   subtypeTitle=subtypeType.GetField("title",Flags);currentIndex=switchType.GetField("currentSubtypeIndex",Flags);
   setupSubtype=subtypeType.GetMethod("Setup",new[]{switchType,typeof(bool)});
   setupGUI=AccessTools.Method(switchType,"SetupGUI");updateWindow=AccessTools.Method(switchType,"UpdatePartActionWindow");
   var required=Implemented(revivaType,"GetRequiredInternalName");var changed=Implemented(revivaType,"HasInternalNameChanged");
   var update=Implemented(revivaType,"UpdateInternalConfig");var switchMethod=Implemented(revivaType,"DoIVASwitch");
   // Any null lookup fails the whole install, leaving ready false; updateWindow is left out
   // because its only call uses ?.
   if(new object[]{updateConfig,needUpdate,internalName,subtypes,moduleID,subtypeName,subtypeTitle,currentIndex,structuralTank,setupSubtype,setupGUI,required,changed,update,switchMethod}.Any(o=>o==null))throw new MissingMemberException("Reviva/B9 switch API");
   // Builds one throwaway subtype so a broken B9 subtype definition fails here, before any patch
   // is applied.
   CreateSubtype(RevivaChoices.Subtype("UIVA_PROBE","Probe","UIVA_PROBE"));
   var prefab=Implemented(switchType.Assembly.GetType("B9PartSwitch.ModuleMatcher",true),"FindPrefabNode");
   if(prefab==null)throw new MissingMemberException("B9 ModuleMatcher.FindPrefabNode");
   // PrefabModule is a prefix that can replace B9's lookup; the three Reviva hooks are postfixes
   // that adjust results Reviva already computed.
   harmony.Patch(prefab,Hook("PrefabModule"));harmony.Patch(required,null,Hook("RequiredInternal"));
   harmony.Patch(changed,null,Hook("SelectionChanged"));harmony.Patch(update,null,Hook("ConfigUpdated"));
   harmony.Patch(switchMethod,prefix:Hook("BeforeSwitch"));
   harmony.Patch(Implemented(switchType,"OnStart"),prefix:Hook("BeforeStart"));
   harmony.Patch(Implemented(switchType,"OnLoad"),prefix:Hook("BeforeLoad"));
   harmony.Patch(Implemented(typeof(Part),"LoadModule"),prefix:Hook("BeforePartLoad"));
   harmony.Patch(Implemented(typeof(Part),"InitializeModules"),prefix:Hook("BeforePartInitialize"));
   // Refresh runs at once so prefabs and already loaded parts get their switchers.
   ready=true;Status="Reviva/B9 adapter connected; flight validation pending";Refresh();Log.Info(Status);
  }catch(Exception e){ready=false;Status="Reviva adapter unavailable: "+e.Message;Log.Error(Status,e);}
 }
 /// <summary>
 /// Built once per part name from the preset library and the crew capacity of the first part seen
 /// with that name.
 /// </summary>
 static List<RevivaChoice> Choices(Part part){string key=part.partInfo.name;if(!choices.TryGetValue(key,out var value))choices[key]=value=RevivaChoices.Build(PresetStore.Library,key,part.CrewCapacity,Report);return value;}
 static PartModule SwitchModule(Part part)=>part?.Modules.Cast<PartModule>().FirstOrDefault(m=>revivaType!=null&&revivaType.IsInstanceOfType(m));
 /// <summary>
 /// A stored key matches a choice either by its current Key or by any of its Aliases.
 /// </summary>
 static RevivaChoice Choice(Part part,string key)=>Choices(part).FirstOrDefault(c=>c.Key==key||c.Aliases.Contains(key));
 static string Selected(Part part)=>SwitchModule(part) is PartModule m?internalName?.GetValue(m) as string:null;
 /// <summary>
 /// Foreign keys pass through unchanged; owned keys get the choice signature appended, e.g.
 /// "key:sig", or "key:missing", so a preset edit yields a new string for SelectionChanged to
 /// compare.
 /// </summary>
 public static string Selection(Part part){if(!ready)return null;string key=Selected(part);if(!RevivaChoices.Owned(key))return key;RevivaChoice choice=Choice(part,key);return key+":"+(choice?.Signature??"missing");}
 /// <summary>
 /// Hands out a copy so callers cannot change the cached snapshot; null for foreign keys, None or a
 /// missing choice, the last one reported.
 /// </summary>
 public static ConfigNode Resolve(Part part){if(!ready)return null;string key=Selected(part);if(!RevivaChoices.Owned(key)||key==RevivaChoices.None)return null;var choice=Choice(part,key);if(choice==null){Report("Reviva preset selection missing for "+part.partInfo.name+": "+key);return null;}return Configuration.Copy(choice.Snapshot);}
 /// <summary>
 /// Gathers prefabs, editor ship parts and loaded flight parts into a set so each is handled once;
 /// a failing part is reported and the rest still run.
 /// </summary>
 public static void Refresh(){
  if(!ready||refreshing)return;refreshing=true;
  try{
   var parts=new HashSet<Part>();
   if(PartLoader.LoadedPartsList!=null)foreach(var p in PartLoader.LoadedPartsList)if(p.partPrefab!=null)parts.Add(p.partPrefab);
   if(HighLogic.LoadedSceneIsEditor&&EditorLogic.fetch?.ship!=null)foreach(Part p in EditorLogic.fetch.ship.parts)parts.Add(p);
   if(HighLogic.LoadedSceneIsFlight)foreach(Vessel v in FlightGlobals.Vessels.Where(v=>v.loaded))foreach(Part p in v.parts)parts.Add(p);
   foreach(Part p in parts)try{EnsurePart(p,true);}catch(Exception e){Report("Reviva list refresh failed for "+p.partInfo?.name+": "+e.GetBaseException().Message);}
  }finally{refreshing=false;}
 }
 /// <summary>
 /// These prefixes put the Reviva module and switcher in place before the part loads or initializes
 /// its modules.
 /// </summary>
 static void BeforePartLoad(Part __instance){Guard(()=>EnsurePart(__instance,false));}
 static void BeforePartInitialize(Part __instance){Guard(()=>EnsurePart(__instance,false));}
 /// <summary>
 /// Acts only on B9 switchers whose moduleID is "IVASwitch"; __0 is the config node B9 is about to
 /// read.
 /// </summary>
 static void BeforeLoad(PartModule __instance,ref ConfigNode __0){
  if(!ready||!switchType.IsInstanceOfType(__instance)||__instance.part?.partInfo==null||(string)moduleID.GetValue(__instance)!="IVASwitch")return;
  string requested=__0.GetValue("currentSubtype");
  // An alias in the save is rewritten to the current key on a copy of the node, leaving the
  // caller's node unchanged.
  if(RevivaChoices.Owned(requested)){string key=Choice(__instance.part,requested)?.Key;if(key!=null&&key!=requested){__0=Configuration.Copy(__0);__0.SetValue("currentSubtype",key,true);requested=key;}}
  // Syncing with the requested key keeps that subtype selected while the list is rebuilt before B9
  // reads currentSubtype.
  Guard(()=>Sync(__instance,false,requested));
  // If the saved preset no longer exists, B9 is pointed at the first subtype in the list instead
  // of an unknown name.
  if(RevivaChoices.Owned(requested)&&Choice(__instance.part,requested)==null){var values=(IList)subtypes.GetValue(__instance);if(values.Count>0){__0=Configuration.Copy(__0);__0.SetValue("currentSubtype",(string)subtypeName.GetValue(values[0]),true);Report("Missing Reviva preset choice; restored first available IVA for "+__instance.part.partInfo.name);}}
 }
 static void BeforeStart(PartModule __instance){
  if(!ready||!switchType.IsInstanceOfType(__instance)||(string)moduleID.GetValue(__instance)!="IVASwitch")return;
  Guard(()=>{EnsurePart(__instance.part,false);Sync(__instance,false);});
 }
 /// <summary>
 /// Does nothing while disabled or while modules are being added, and turns any exception into a
 /// one-time report so a hook never aborts the game's load path.
 /// </summary>
 static void Guard(Action action){if(!ready||adding)return;try{action();}catch(Exception e){Report("Reviva integration: "+e.GetBaseException().Message);}}
 static void EnsurePart(Part part,bool updateUI){
  // Parts without crew space, or with ProbeControlRoomPart, are left alone.
  if(part?.partInfo==null||part.CrewCapacity<=0||part.Modules.Contains("ProbeControlRoomPart"))return;
  var target=Choices(part);
  var reviva=SwitchModule(part);
  var switcher=part.Modules.Cast<PartModule>().FirstOrDefault(m=>switchType.IsInstanceOfType(m)&&(string)moduleID.GetValue(m)=="IVASwitch");
  // With no choices a part missing either module is left unchanged; if both exist it is still
  // synced so stale subtypes are removed.
  if(target.Count==0&&(reviva==null||switcher==null))return;
  // added is true only for a missing switcher; an existing switcher keeps its subtypes and only
  // Reviva may be added.
  bool added=switcher==null;PartModule addedReviva=null,addedSwitcher=null;
  // On any failure the modules added here are removed again and the exception is rethrown.
  try{
   if(reviva==null||switcher==null){
    // The original interior name comes from RuntimeState.Original when present, else from the
    // part's internal config.
    string original=part.GetComponent<RuntimeState>()?.Original?.GetValue("name")??part.partInfo.internalConfig?.GetValue("name");
    var additions=new List<object>();
    if(added){
     // UIVA_BASE goes first, titled "Original IVA" when an original interior exists and otherwise
     // "None", which maps to RevivaChoices.None.
     additions.Add(CreateSubtype(RevivaChoices.Subtype("UIVA_BASE",string.IsNullOrEmpty(original)?"None":"Original IVA",original??RevivaChoices.None)));
     foreach(var c in target)additions.Add(CreateSubtype(RevivaChoices.Subtype(c.Key,c.Title,c.Key)));
    }
    // Subtypes are built before this flag is set, so definition errors surface before any module
    // is added.
    adding=true;
    try{
     if(reviva==null){addedReviva=reviva=part.AddModule("ModuleIVASwitch",true);internalName.SetValue(reviva,original??RevivaChoices.None);}
     if(added){
      addedSwitcher=switcher=part.AddModule("ModuleB9PartSwitch",true);
      moduleID.SetValue(switcher,"IVASwitch");
      foreach(var name in new[]{"switcherDescription","switcherDescriptionPlural","uiGroupName","uiGroupDisplayName"})switchType.GetField(name,Flags).SetValue(switcher,name=="uiGroupName"?"IVASwitch":name=="uiGroupDisplayName"?"IVA Switch":"IVA");
      // The subtype can switch in flight and changes neither drag cubes nor FAR voxels.
      switchType.GetField("switchInFlight",Flags).SetValue(switcher,true);switchType.GetField("affectDragCubes",Flags).SetValue(switcher,false);switchType.GetField("affectFARVoxels",Flags).SetValue(switcher,false);
      // Index 0 selects UIVA_BASE on a new switcher.
      var values=(IList)subtypes.GetValue(switcher);foreach(var value in additions)values.Add(value);currentIndex.SetValue(switcher,0);
     }
    }finally{adding=false;}
   }
   // A new switcher skips the live UI update here; it is started just below instead.
   Sync(switcher,updateUI&&!added);
   // A part that already started never ran start on the new switcher, so both start calls are made
   // with the part's start state.
   if(added&&part.started){var state=part.GetModuleStartState();switcher.OnStart(state);switcher.OnStartFinished(state);}
  }catch{if(addedSwitcher!=null)part.RemoveModule(addedSwitcher);if(addedReviva!=null)part.RemoveModule(addedReviva);throw;}
 }
 /// <summary>
 /// subtypeName and mirrorSymmetrySubtype are always the node's name; title and descriptionSummary
 /// fall back to it; the node needs exactly one MODULE with IDENTIFIER and DATA, both copied.
 /// </summary>
 static object BuildDefinition(Type subtype,Type modifier,object tank,ConfigNode node){
  string name=Configuration.Required(node,"name");if(tank==null)throw new InvalidOperationException("B9 structural tank definition is unavailable");
  object value=Activator.CreateInstance(subtype);
  foreach(string field in new[]{"subtypeName","title","descriptionSummary","mirrorSymmetrySubtype"})subtype.GetField(field,Flags).SetValue(value,field=="subtypeName"||field=="mirrorSymmetrySubtype"?name:(node.GetValue(field)??name));
  subtype.GetField("tankType",Flags).SetValue(value,tank);
  var bindings=(IList)subtype.GetField("moduleModifierInfos",Flags).GetValue(value);
  foreach(ConfigNode m in node.GetNodes("MODULE")){var id=m.GetNode("IDENTIFIER")??throw new FormatException("Missing B9 module identifier");var data=m.GetNode("DATA")??throw new FormatException("Missing B9 module data");object binding=Activator.CreateInstance(modifier);modifier.GetField("identifierNode",Flags).SetValue(binding,Configuration.Copy(id));modifier.GetField("dataNode",Flags).SetValue(binding,Configuration.Copy(data));bindings.Add(binding);}
  if(bindings.Count!=1)throw new FormatException("An IVA subtype requires exactly one Reviva module binding");
  return value;
 }
 static object CreateSubtype(ConfigNode node)=>BuildDefinition(subtypeType,modifierType,structuralTank.GetValue(null,null),node);
 static void Sync(PartModule switcher,bool updateUI,string requested=null){
  if(switcher?.part?.partInfo==null||!switchType.IsInstanceOfType(switcher)||(string)moduleID.GetValue(switcher)!="IVASwitch")return;
  var values=(IList)subtypes.GetValue(switcher);if(values==null)throw new InvalidOperationException("B9 subtype list is unavailable");int oldIndex=(int)currentIndex.GetValue(switcher);
  // Selected key is the requested one, else the current subtype's name, else null when the index
  // is out of range.
  object previous=oldIndex>=0&&oldIndex<values.Count?values[oldIndex]:null;string selected=requested??(previous==null?null:(string)subtypeName.GetValue(previous));
  // A selected alias is mapped to its choice's current key.
  var desired=Choices(switcher.part);selected=desired.FirstOrDefault(c=>c.Aliases.Contains(selected))?.Key??selected;
  // Holds the desired subtypes still to place; each one found in the current list is removed.
  var leftover=desired.ToDictionary(c=>c.Key,c=>RevivaChoices.Subtype(c.Key,c.Title,c.Key),StringComparer.Ordinal);
  var next=new List<object>();var created=new List<object>();var titles=new Dictionary<object,string>();
  // Foreign subtypes and UIVA_BASE stay, desired owned ones stay with their new title, other owned
  // ones drop; e.g. [UIVA_BASE, A, B] with desired {A, C} gives [UIVA_BASE, A, C].
  foreach(object value in values){string key=(string)subtypeName.GetValue(value);if(!RevivaChoices.Owned(key)||key=="UIVA_BASE"){next.Add(value);continue;}
   if(leftover.TryGetValue(key,out var node)){next.Add(value);titles[value]=node.GetValue("title");leftover.Remove(key);continue;}}
  // A list left empty gets a fresh base subtype so the switcher always has one entry.
  if(next.Count==0){string fallback=Fallback(switcher.part);var baseSubtype=CreateSubtype(RevivaChoices.Subtype("UIVA_BASE",string.IsNullOrEmpty(fallback)?"None":"Original IVA",string.IsNullOrEmpty(fallback)?RevivaChoices.None:fallback));next.Add(baseSubtype);created.Add(baseSubtype);}
  foreach(var node in leftover.Values){var subtype=CreateSubtype(node);next.Add(subtype);created.Add(subtype);}
  // Live updates apply only when asked and only to a part that is not its own prefab.
  bool live=updateUI&&switcher.part!=switcher.part.partInfo.partPrefab;
  // Only new subtypes need Setup; kept ones were set up before.
  if(live)foreach(var value in created)setupSubtype.Invoke(value,new object[]{switcher,false});
  // -1 when the selected subtype was dropped.
  int restored=next.FindIndex(item=>(string)subtypeName.GetValue(item)==selected);
  // Current titles and Reviva fields are captured so the second callback can put them back.
  var oldTitles=titles.Keys.ToDictionary(item=>item,item=>(string)subtypeTitle.GetValue(item));object oldTitle=switchType.GetField("currentSubtypeTitle",Flags).GetValue(switcher);
  var revivaModule=SwitchModule(switcher.part);
  object oldInternal=revivaModule==null?null:internalName.GetValue(revivaModule);object oldPending=revivaModule==null?null:needUpdate.GetValue(revivaModule);object oldConfig=revivaModule==null?null:updateConfig.GetValue(revivaModule);
  // The first callback applies the new index, titles and UI; the second restores the captured
  // state.
  RevivaListTransaction.Commit(values,next,()=>{
   // A dropped selection falls back to index 0.
   currentIndex.SetValue(switcher,restored>=0?restored:0);
   foreach(var pair in titles)subtypeTitle.SetValue(pair.Key,pair.Value);
   if(live){
    // The dropped subtype is deactivated before the UI is rebuilt.
    if(previous!=null&&restored<0)subtypeType.GetMethod("DeactivateOnSwitch").Invoke(previous,null);
    switchType.GetField("currentSubtypeTitle",Flags).SetValue(switcher,subtypeTitle.GetValue(next[(int)currentIndex.GetValue(switcher)]));
    setupGUI.Invoke(switcher,null);updateWindow?.Invoke(switcher,null);
    // When the selection vanished, switching to the first subtype keeps Reviva and the part on the
    // same choice.
    if(selected!=null&&restored<0)switchType.GetMethod("SwitchSubtype").Invoke(switcher,new object[]{subtypeName.GetValue(next[0])});
   }
  },()=>{
   currentIndex.SetValue(switcher,oldIndex);
   if(revivaModule!=null){internalName.SetValue(revivaModule,oldInternal);needUpdate.SetValue(revivaModule,oldPending);updateConfig.SetValue(revivaModule,oldConfig);}
   foreach(var pair in oldTitles)subtypeTitle.SetValue(pair.Key,pair.Value);switchType.GetField("currentSubtypeTitle",Flags).SetValue(switcher,oldTitle);
  });
 }
 /// <summary>
 /// For a runtime-added Reviva module on a part whose config has no ModuleIVASwitch, returns a
 /// synthetic MODULE node with the fallback interior and skips B9's lookup.
 /// </summary>
 static bool PrefabModule(PartModule __0,ref ConfigNode __result){
  if(!ready||!revivaType.IsInstanceOfType(__0)||__0.part?.partInfo?.partConfig==null)return true;
  if(__0.part.partInfo.partConfig.GetNodes("MODULE").Any(n=>n.GetValue("name")=="ModuleIVASwitch"))return true;
  __result=new ConfigNode("MODULE");__result.AddValue("name","ModuleIVASwitch");__result.AddValue("internalName",Fallback(__0.part));return false;
 }
 /// <summary>
 /// Prefers the prefab's internal config name; without a prefab uses RuntimeState.Original; empty
 /// string when neither names one.
 /// </summary>
 static string Fallback(Part part){return part.partInfo.partPrefab==null?part.GetComponent<RuntimeState>()?.Original?.GetValue("name")??"":part.partInfo.partPrefab.partInfo.internalConfig?.GetValue("name")??"";}
 /// <summary>
 /// True for None, or for an owned key without a choice when no fallback interior exists.
 /// </summary>
 static bool EmptySelection(Part part,string key){return key==RevivaChoices.None||(RevivaChoices.Owned(key)&&Choice(part,key)==null&&string.IsNullOrEmpty(Fallback(part)));}
 /// <summary>
 /// Empty selections require None; owned keys require the snapshot's UIVA_LAYOUT internal, else the
 /// fallback; foreign keys keep Reviva's own result.
 /// </summary>
 static void RequiredInternal(PartModule __instance,ref string __result){
  if(!ready)return;string key=(string)internalName.GetValue(__instance);
  if(EmptySelection(__instance.part,key)){__result=RevivaChoices.None;return;}
  if(!RevivaChoices.Owned(key))return;var choice=Choice(__instance.part,key);__result=choice?.Snapshot.GetNode("UIVA_LAYOUT").GetValue("internal")??Fallback(__instance.part);
 }
 static void SelectionChanged(PartModule __instance,ref bool __result){
  if(!ready)return;Part part=__instance.part;string key=(string)internalName.GetValue(__instance);var runtime=part.GetComponent<RuntimeState>();
  // An empty selection counts as a change while an interior exists or the config still names one.
  if(EmptySelection(part,key)){__result=part.internalModel!=null||part.partInfo.internalConfig?.HasValue("name")==true;return;}
  if(part.internalModel==null)return;
  // For owned keys a change is forced when the selection string differs; for foreign keys only
  // when a preset snapshot is still applied.
  if(RevivaChoices.Owned(key)){
   // A vanished choice forces a change only if a preset interior was applied.
   if(Choice(part,key)==null){if(runtime?.Snapshot!=null)__result=true;return;}
   if(runtime==null||runtime.Selection!=Selection(part))__result=true;
  }else if(runtime?.Snapshot!=null)__result=true;
 }
 static void ConfigUpdated(PartModule __instance){
  if(!ready)return;Part p=__instance.part;bool empty=EmptySelection(p,(string)internalName.GetValue(__instance));
  // An empty INTERNAL node makes Reviva spawn no interior. Original then keeps the interior it had.
  if(empty)p.partInfo.internalConfig=new ConfigNode("INTERNAL");
  // Original is refreshed unless the selection is empty, so the blank INTERNAL node never replaces
  // the recorded interior; cleared flags make the interior rebuild.
  RuntimeState s=p.GetComponent<RuntimeState>()??p.gameObject.AddComponent<RuntimeState>();RuntimeCameras.Reset(p);RuntimeEVA.Reset(p);MASBootstrap.Reset(p);if(!empty||s.Original==null)s.Original=Configuration.Copy(p.partInfo.internalConfig??new ConfigNode("INTERNAL"));s.Snapshot=null;s.Selection=null;s.Failed=false;s.Initialized=false;s.Spawned=false;
 }
 /// <summary>
 /// For an empty selection this prefix clears needUpdate, despawns the IVA and skips DoIVASwitch.
 /// </summary>
 static bool BeforeSwitch(PartModule __instance){if(!ready||!EmptySelection(__instance.part,(string)internalName.GetValue(__instance)))return true;var part=__instance.part;needUpdate.SetValue(__instance,false);
  // The blank config is set on a new AvailablePart made from the old one, not on the partInfo the
  // part held, then ConfigUpdated resets runtime state.
  part.DespawnIVA();RuntimeCameras.Reset(part);RuntimeEVA.Reset(part);part.partInfo=new AvailablePart(part.partInfo);part.partInfo.internalConfig=new ConfigNode("INTERNAL");ConfigUpdated(__instance);return false;
 }
}
}
