/*
 * Renders prop thumbnails lazily and caches up to 128 of them, evicting the least recently used.
 * Get returns a cached texture or queues the name and returns null. BeginVisibleFrame empties the
 * queue, so only names requested since its last call get rendered. RenderNext renders at most one
 * thumbnail per frame, and only within two frames of the last BeginVisibleFrame. Failures are
 * cached as error entries, so a failing prop is not queued again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;using Object=UnityEngine.Object;

namespace UniversalIVAEditor;public sealed class PropThumbnailCache:IDisposable{
 class Entry{public RenderTexture Image;public string Error;public long Used;}
 /// <summary>
 /// tick only ever increases, and each entry stores it as Used, so the entry with the smallest Used
 /// is the least recently used one.
 /// </summary>
 readonly Dictionary<string,Entry>cache=new Dictionary<string,Entry>();readonly Queue<string>queue=new Queue<string>();readonly HashSet<string>pending=new HashSet<string>();long tick;
 int renderedFrame=-1,visibleFrame=-1;
 public void BeginVisibleFrame(){queue.Clear();pending.Clear();visibleFrame=Time.frameCount;}
 /// <summary>
 /// On a miss, pending stops the same name from being queued twice before it is rendered.
 /// </summary>
 public RenderTexture Get(string name){Entry entry;if(cache.TryGetValue(name,out entry)){entry.Used=++tick;return entry.Image;}if(pending.Add(name))queue.Enqueue(name);return null;}
 public string Error(string name){Entry entry;return cache.TryGetValue(name,out entry)?entry.Error:null;}
 public void RenderNext(){
  // Nothing renders if one thumbnail was already done this frame or requests have gone stale. For
  // example, with visibleFrame 100, frame 103 gives 3 > 2 and the method returns.
  if(queue.Count==0||renderedFrame==Time.frameCount||Time.frameCount-visibleFrame>2)return;
  renderedFrame=Time.frameCount;
  var name=queue.Dequeue();pending.Remove(name);
  var entry=new Entry{Used=++tick};GameObject root=null;Camera camera=null;
  var visuals=new PropVisualFactory{Layer=28};try{
   var proto=PartLoader.Instance.internalProps.FirstOrDefault(p=>p.propName==name);if(proto==null)throw new InvalidOperationException("Prop model is not loaded");
   // The copy sits far below the scene on layer 28, and the camera and lights are masked to that
   // layer, so only the copy appears in the image.
   root=new GameObject("UIVA_Thumbnail");root.transform.position=new Vector3(0,-20000,0);
   var copy=visuals.CopyProp(proto.transform,root.transform);Bounds bounds;int count;
   if(!PropVisualFactory.Bounds(copy,out bounds,out count))throw new InvalidOperationException("No active renderable mesh");
   camera=new GameObject("UIVA_ThumbnailCamera").AddComponent<Camera>();camera.enabled=false;
   camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.88f,.9f,.92f);camera.cullingMask=1<<visuals.Layer;camera.fieldOfView=35;
   camera.nearClipPlane=.0001f;camera.farClipPlane=10000;camera.aspect=1;camera.transform.rotation=Quaternion.Euler(12,165,0);
   // The bounding sphere fits the view when the distance equals its radius divided by the sine of
   // half the field of view, plus 15% margin. For example, with extents magnitude 0.1,
   // 0.1/sin(17.5°)*1.15 ≈ 0.38.
   var distance=Mathf.Max(.01f,bounds.extents.magnitude/Mathf.Sin(camera.fieldOfView*Mathf.Deg2Rad*.5f)*1.15f);
   camera.transform.position=bounds.center-camera.transform.forward*distance;
   foreach(var angle in new[]{new Vector3(30,30,0),new Vector3(-30,200,0)}){var go=new GameObject("Thumbnail light");go.transform.SetParent(root.transform,false);go.transform.rotation=Quaternion.Euler(angle);var light=go.AddComponent<Light>();light.type=LightType.Directional;light.cullingMask=1<<visuals.Layer;light.intensity=1;}
   entry.Image=new RenderTexture(128,128,16);entry.Image.Create();camera.targetTexture=entry.Image;camera.Render();camera.targetTexture=null;
  }catch(Exception exception){
   entry.Error=exception.Message;
   // After a failure the entry keeps only the error message, with no texture.
   if(entry.Image){entry.Image.Release();Object.DestroyImmediate(entry.Image);entry.Image=null;}
   Log.Trace("Thumbnail "+name+": "+exception.Message);
  }finally{
   // All temporary objects are destroyed here, but the texture stays alive because the entry owns
   // it.
   if(camera)Object.DestroyImmediate(camera.gameObject);if(root)Object.DestroyImmediate(root);visuals.Dispose();
  }
  // Failed entries are stored too. Get then returns their null image without re-queueing, and
  // Error returns the message.
  cache[name]=entry;
  while(cache.Count>128){var removed=cache.OrderBy(p=>p.Value.Used).First();Release(removed.Value);cache.Remove(removed.Key);}
 }
 static void Release(Entry entry){if(entry.Image){entry.Image.Release();Object.DestroyImmediate(entry.Image);}}
 public void Dispose(){foreach(var entry in cache.Values)Release(entry);cache.Clear();queue.Clear();pending.Clear();}
}
