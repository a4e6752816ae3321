/*
 * Builds visual-only copies of transform hierarchies, reusing the source meshes and materials on a
 * chosen layer, optionally with tinted transparent materials. It owns only the materials it
 * creates and the meshes it bakes from skinned renderers, and Dispose destroys those. Bounds
 * measures the combined world bounds of the visible mesh renderers under a root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;using Object=UnityEngine.Object;

namespace UniversalIVAEditor;public sealed class PropVisualFactory:IDisposable{
 readonly List<Material>materials=new List<Material>();readonly List<Mesh>bakedMeshes=new List<Mesh>();
 public int Layer=30;
 public Transform CopyProp(Transform source,Transform parent,Action<string>warning=null){
  // The copy is reset to its parent's origin and activated, even if the prototype itself is
  // inactive.
  var copy=CopyTree(source,parent,false);copy.localPosition=Vector3.zero;copy.localRotation=Quaternion.identity;copy.localScale=Vector3.one;copy.gameObject.SetActive(true);
  // The neutral pose is applied to the copy: each source transform is mapped to the copied
  // transform at the same path.
  var proto=source.GetComponent<InternalProp>();if(proto!=null)PreviewNeutralPose.Apply(proto,t=>LayoutEngine.At(copy,LayoutEngine.Path(source,t)),warning);
  return copy;
 }
 public static bool Bounds(Transform root,out Bounds bounds,out int count){
  // If no renderer qualifies, count stays 0 and the method returns false. Callers treat that as
  // having nothing to show.
  bounds=new Bounds(root.position,Vector3.zero);count=0;
  foreach(var renderer in root.GetComponentsInChildren<Renderer>()){
   var filter=renderer.GetComponent<MeshFilter>();
   if(!renderer.enabled||!renderer.gameObject.activeInHierarchy||filter?.sharedMesh==null||filter.sharedMesh.vertexCount==0)continue;
   // The first qualifying renderer replaces the initial zero-size box, so the root position is not
   // forced into the result.
   if(count++==0)bounds=renderer.bounds;else bounds.Encapsulate(renderer.bounds);
  }
  return count>0;
 }
 public Transform CopyTree(Transform source,Transform parent,bool transparent=false,Part owner=null){
  var clone=new GameObject(source.name).transform;clone.SetParent(parent,false);clone.gameObject.layer=Layer;
  clone.localPosition=source.localPosition;clone.localRotation=source.localRotation;clone.localScale=source.localScale;
  clone.gameObject.SetActive(source.gameObject.activeSelf);Geometry(source.gameObject,clone.gameObject,transparent);
  // When an owner is given, child subtrees carrying a different Part are skipped.
  foreach(Transform child in source)if(owner==null||child.GetComponent<Part>()==null||child.GetComponent<Part>()==owner)CopyTree(child,clone,transparent,owner);
  return clone;
 }
 public void Geometry(GameObject source,GameObject destination,bool transparent){
  var mesh=source.GetComponent<MeshFilter>()?.sharedMesh;Renderer renderer=source.GetComponent<MeshRenderer>();
  // A skinned renderer is baked into a static mesh in its current pose. That mesh belongs to this
  // factory and is destroyed on Dispose.
  if(mesh==null){var skinned=source.GetComponent<SkinnedMeshRenderer>();if(skinned==null)return;mesh=new Mesh();skinned.BakeMesh(mesh);bakedMeshes.Add(mesh);renderer=skinned;}
  if(renderer==null)return;
  destination.AddComponent<MeshFilter>().sharedMesh=mesh;var rendererCopy=destination.AddComponent<MeshRenderer>();rendererCopy.enabled=renderer.enabled;
  if(!transparent){rendererCopy.sharedMaterials=renderer.sharedMaterials;return;}
  // Each material is replaced by a new transparent one, tried in shader order, that keeps the main
  // texture and uses light blue at alpha 0.18. These are tracked so ExteriorTransparency can
  // adjust them.
  rendererCopy.sharedMaterials=renderer.sharedMaterials.Select(original=>{var material=new Material(Shader.Find("Legacy Shaders/Transparent/Diffuse")??Shader.Find("Sprites/Default")??original.shader);if(original.HasProperty("_MainTex"))material.mainTexture=original.GetTexture("_MainTex");if(material.HasProperty("_Color"))material.color=new Color(.4f,.8f,1,.18f);materials.Add(material);return material;}).ToArray();
 }
 public void ExteriorTransparency(float percent){
  // For example, percent 25 gives alpha 0.75, and values outside 0..100 are clamped.
  var alpha=1-Mathf.Clamp(percent,0,100)/100f;
  foreach(Material material in materials)if(material&&material.HasProperty("_Color")){var color=material.color;color.a=alpha;material.color=color;}
 }
 public void Dispose(){
  foreach(Material material in materials)if(material)Object.DestroyImmediate(material);materials.Clear();
  foreach(Mesh mesh in bakedMeshes)if(mesh)Object.DestroyImmediate(mesh);bakedMeshes.Clear();
 }
}
