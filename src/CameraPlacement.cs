/*
 * Resolves where an IVA camera sits. Resolve picks an anchor transform from the config's source:
 * the owner's model, one existing RPM camera transform, or one HullCam module read by reflection.
 * It returns that anchor with a position and rotation relative to it, then checks that an rpm
 * provider's slot name is free. The other static helpers give slot names, preview matrices, editor
 * list heights and selection recovery after renames.
 */
using System; using System.Collections; using System.Linq; using System.Reflection; using UnityEngine;
namespace UniversalIVAEditor {public sealed class CameraPlacement{public Transform Anchor; public Vector3 Position; public Quaternion Rotation; public bool ReadOnly; public bool ReusedRPM;
 /// <summary>
 /// True only for an rpm camera on the owner's root model, the case with no anchor lookup and no
 /// slot reuse.
 /// </summary>
 public static bool Simple(ConfigNode node)=>node.GetValue("provider")=="rpm"&&node.GetValue("source")=="local"&&string.IsNullOrEmpty(node.GetValue("anchor"));
 public static bool Hull(PartModule module)=>module!=null&&(module.GetType().FullName=="HullcamVDS.MuMechModuleHullCameraZoom"||module.GetType().FullName=="HullcamVDS.MuMechModuleHullCamera");
 /// <summary>
 /// Reads an instance field of any visibility by reflection; returns null when no field has that
 /// name.
 /// </summary>
 static object Field(object module,string name)=>module.GetType().GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)?.GetValue(module);
 /// <summary>
 /// Searches the flight vessel's parts, else the editor ship's parts, else only the owner, so every
 /// uniqueness check below runs within that set.
 /// </summary>
 public static CameraPlacement Resolve(Part owner,ConfigNode config,Func<Transform,bool> exclude=null){var parts=owner.vessel?.parts.ToArray()??(HighLogic.LoadedSceneIsEditor && EditorLogic.fetch?.ship!=null ? EditorLogic.fetch.ship.parts.ToArray() : new[] {owner}); var r=new CameraPlacement{Position=Configuration.Vector(config,"position",Vector3.zero),Rotation=Configuration.Rotation(config,"rotation")};
  string src=config.GetValue("source");
  // An empty anchor means the owner's child named "model"; a named anchor is searched among model
  // transforms.
  if(src=="local"){var anchor=config.GetValue("anchor");r.Anchor=string.IsNullOrEmpty(anchor)?owner.transform.Find("model"):owner.FindModelTransform(anchor);if(r.Anchor==null)throw new FormatException("Local model anchor not found: "+anchor);}
  else if(src=="existing-rpm"){var hits=parts.SelectMany(p=>p.FindModelTransforms(config.GetValue("camera"))).Where(t=>t!=null&&exclude?.Invoke(t)!=true).Distinct().ToArray();if(hits.Length!=1)throw new FormatException("RPM camera source missing or ambiguous: "+config.GetValue("camera"));r.Anchor=hits[0];}
  else if(src=="existing-hullcam"){
   // Exactly one HullCam module across the searched parts must carry the requested cameraName;
   // zero or several both throw.
   var modules=parts.SelectMany(p=>p.Modules.Cast<PartModule>()).Where(Hull).Where(x=>Field(x,"cameraName") as string==config.GetValue("camera")).ToArray(); if(modules.Length!=1)throw new FormatException("HullCam source missing or ambiguous: "+config.GetValue("camera"));var m=modules[0]; string ct=Field(m,"cameraTransformName") as string; r.Anchor=string.IsNullOrEmpty(ct)?m.part.transform:m.part.FindModelTransform(ct); if(r.Anchor==null)throw new FormatException("HullCam transform unavailable");
   // The HullCam offset is applied first and the config rotation is applied after the camera's
   // look frame. With cameraForward (0,0,1) and cameraUp (0,1,0) the frame is identity and the
   // config rotation is unchanged.
   r.Position+=(Vector3)Field(m,"cameraPosition");r.Rotation=Quaternion.LookRotation((Vector3)Field(m,"cameraForward"),(Vector3)Field(m,"cameraUp"))*r.Rotation;r.ReadOnly=config.GetValue("provider")=="hullcam";
   // When HullCam has no camera transform, the offset is converted from part space into the
   // "model" child's space, so the anchor matches the one local sources use.
   if(string.IsNullOrEmpty(ct)){var model=m.part.transform.Find("model")??throw new FormatException("HullCam part model missing");r.Position=model.InverseTransformPoint(r.Anchor.TransformPoint(r.Position));r.Rotation=Quaternion.Inverse(model.rotation)*r.Anchor.rotation*r.Rotation;r.Anchor=model;}
  } else throw new FormatException("Unknown camera source: "+src);
  // An existing transform with the slot name blocks the placement. The only exception is an
  // existing-rpm source whose camera is that same single transform: it is reused as is, with zero
  // offset, and made read-only.
  if(config.GetValue("provider")=="rpm"){var occupied=parts.SelectMany(p=>p.FindModelTransforms(config.GetValue("slot"))).Where(t=>t!=null&&exclude?.Invoke(t)!=true).Distinct().ToArray();if(occupied.Length!=0){if(src=="existing-rpm"&&config.GetValue("camera")==config.GetValue("slot")&&occupied.Length==1){r.Position=Vector3.zero;r.Rotation=Quaternion.identity;r.ReadOnly=true;r.ReusedRPM=true;}else throw new FormatException("Camera slot already occupied: "+config.GetValue("slot"));}}
  return r;}
 /// <summary>
 /// Maps an anchor matrix from the owner's space into the preview part's space.
 /// </summary>
 public static Matrix4x4 PreviewAnchor(Matrix4x4 previewPart,Matrix4x4 ownerInverse,Matrix4x4 anchor)=>previewPart*ownerInverse*anchor;
 /// <summary>
 /// Appends the lowest free ExtCamN. For example, required ["ExtCam1"] and occupied ["ExtCam2"]
 /// skip 1 and 2 and add "ExtCam3".
 /// </summary>
 public static string[] SlotChoices(string[] required,string[] occupied){var result=required.Distinct().ToList();int i=1;while(occupied.Contains("ExtCam"+i)||result.Contains("ExtCam"+i))i++;result.Add("ExtCam"+i);return result.ToArray();}
 public static float PresetPanelOverhead(float windowHeight)=>windowHeight<650?100:155;
 /// <summary>
 /// For a window height of 600 without debug: 600-225-100-165 = 110. With debug this gives 15,
 /// which is clamped up to 40. At 800 the result is 255, which is clamped down to 195.
 /// </summary>
 public static float FileListHeight(float windowHeight,bool debug)=>Mathf.Clamp(windowHeight-225-PresetPanelOverhead(windowHeight)-165-(debug?95:0),40,195);
 /// <summary>
 /// Walks the renames from last to first, matching in either direction, and returns the first
 /// counterpart that is still available, or null.
 /// </summary>
 public static string RestoreSelection(string key,string[] available,System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string,string>> renames) { if(available.Contains(key))return key; foreach(var r in renames.Reverse()) { string alt=key==r.Key?r.Value:key==r.Value?r.Key:null; if(alt!=null&&available.Contains(alt))return alt; } return null; }
}}
