/*
 * Maps the PROP definitions of an internal's source config onto InternalProp components in a model
 * hierarchy, and applies saved layout snapshots to a live model. Each prop is identified by a
 * slash-separated path of sibling indices from the model root, so paths are only valid while child
 * order under that root stays unchanged. Bindings pairs definition indices with hierarchy props
 * through PropMapping. Preflight runs these checks against the prefab without changing anything,
 * and Apply then regroups the live model's children, hides deleted props, wraps edited props in
 * delta transforms, and creates added props and seats. RebindInstance repoints a cloned model's
 * props, modules and seats from the template to the clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace UniversalIVAEditor
{
    public static class LayoutEngine
    {
        /// <summary>
        /// Index is the position of the definition among the source's PROP nodes, Name is that
        /// node's name value, Path is the prop's sibling-index path in the prefab, and Prop is the
        /// prefab's component, not a live instance.
        /// </summary>
        public sealed class Binding { public int Index; public string Name, Path; public InternalProp Prop; }
        /// <summary>
        /// Climbs from target to root, recording the sibling index at each level, then reverses the
        /// list. For example, the third child of root's first child gives "0/2", and target equal
        /// to root gives "". A target outside root's subtree reaches a parentless transform and
        /// throws.
        /// </summary>
        public static string Path(Transform root, Transform target)
        {
            var parts=new List<int>();
            while(target!=root){if(target.parent==null)throw new FormatException("Prop outside internal hierarchy");parts.Add(target.GetSiblingIndex());target=target.parent;}
            parts.Reverse();return string.Join("/",parts.Select(i=>i.ToString()).ToArray());
        }
        /// <summary>
        /// Inverse of Path: it descends one child per segment, and an empty path returns root
        /// itself. A non-numeric segment makes int.Parse throw, and an index past childCount throws
        /// FormatException.
        /// </summary>
        public static Transform At(Transform root,string path)
        {
            foreach(var p in path.Split(new[]{'/'},StringSplitOptions.RemoveEmptyEntries))
            {
                int i=int.Parse(p);
                if(i<0||i>=root.childCount)throw new FormatException("Internal hierarchy changed: "+path);
                root=root.GetChild(i);
            }
            return root;
        }
        /// <summary>
        /// Unions the model's props list, where null counts as empty, with every InternalProp found
        /// under the model, including inactive ones. It keeps only the model's own transform or its
        /// descendants, and Distinct drops props found by both routes. List entries come first in
        /// the result.
        /// </summary>
        static InternalProp[] AllProps(InternalModel model)
        {
            return (model.props??new List<InternalProp>()).Concat(model.GetComponentsInChildren<InternalProp>(true))
                .Where(p=>p!=null&&(p.transform==model.transform||p.transform.IsChildOf(model.transform))).Distinct().ToArray();
        }
        /// <summary>
        /// The candidates array is built index-for-index from compiled, so a match value indexes
        /// both arrays. Matches maps a definition index to a candidate index. Warnings go to the
        /// optional callback and are always logged at info level.
        /// </summary>
        public static Binding[] Bindings(InternalModel prefab,ConfigNode source,Action<string> warning=null)
        {
            var compiled=AllProps(prefab);var definitions=source.GetNodes("PROP");
            var candidates=compiled.Select(p=>new PropMapping.Candidate{FieldName=p.propName,ObjectName=p.gameObject.name,Path=Path(prefab.transform,p.transform)}).ToArray();
            var result=PropMapping.Resolve(definitions.Select(n=>n.GetValue("name")).ToArray(),candidates);
            Log.Trace("Mapping "+prefab.internalName+" sourceProps="+definitions.Length+" hierarchyProps="+compiled.Length+" mapped="+result.Matches.Count);
            foreach(var warn in result.Warnings)
            {
                if(warning!=null)warning(warn);
                Log.Info("Prop mapping warning IVA="+prefab.internalName+" "+warn);
            }
            foreach(var candidate in candidates)Log.Trace("Prop candidate field="+(candidate.FieldName??"<null>")+" object="+candidate.ObjectName+" path="+candidate.Path);
            // Sorted by definition index, so callers see bindings in source PROP order, and
            // definition indices that never matched are absent.
            return result.Matches.OrderBy(p=>p.Key).Select(p=>new Binding{Index=p.Key,Name=definitions[p.Key].GetValue("name"),Path=candidates[p.Value].Path,Prop=compiled[p.Value]}).ToArray();
        }
        /// <summary>
        /// Throws when a definition index has no bound prop, which Preflight and Apply use to
        /// reject edits or clone sources whose prop could not be mapped.
        /// </summary>
        static Binding RequireBinding(Binding[] bindings,int index)
        {
            return bindings.FirstOrDefault(b=>b.Index==index)??throw new FormatException("Cannot safely apply edited prop ["+index+"]. Remove its edit or reconnect it; other IVA editing remains available.");
        }
        public static Transform Delta(Transform target,ConfigNode change)
        {
            // Additional module resources may be initialized against the live transform.
            // Keep that transform's world pose fixed and route recorded layout offsets
            // through a generated delta. Reparenting the live transform in place would
            // feed offsets back into component initialization and move it repeatedly.
            var baseline=new GameObject("UIVA_Baseline").transform;
            // The baseline gets the target's old local pose under the same parent, so it sits
            // exactly where the target did, and the target is then zeroed inside the delta. Apply
            // later recognises an edited prop by its parent being named UIVA_Delta and climbs two
            // levels to reach the baseline's parent.
            baseline.SetParent(target.parent,false);
            baseline.localPosition=target.localPosition;baseline.localRotation=target.localRotation;baseline.localScale=target.localScale;
            var delta=new GameObject("UIVA_Delta").transform;
            delta.SetParent(baseline,false);
            target.SetParent(delta,false);
            target.localPosition=Vector3.zero;target.localRotation=Quaternion.identity;target.localScale=Vector3.one;
            // Only the delta carries the recorded change. The returned delta is the transform that
            // holds the edit.
            Configuration.ApplyTransform(delta,change);
            return delta;
        }
        /// <summary>
        /// The clone's props are found by replaying each template prop's path on the clone, so
        /// props[i] corresponds to templateProps[i]. This needs the clone's hierarchy order to be
        /// identical to the template's. The bindings map each template prop to its source PROP
        /// node, for the module merge further down.
        /// </summary>
        public static void RebindInstance(InternalModel model,InternalModel template,Catalog catalog)
        {
            var templateProps=AllProps(template);var sourceDefinition=catalog.Internals[template.internalName];
            var bindings=Bindings(template,sourceDefinition).ToDictionary(b=>b.Prop,b=>sourceDefinition.GetNodes("PROP")[b.Index]);
            var props=templateProps.Select(p=>At(model.transform,Path(template.transform,p.transform)).GetComponent<InternalProp>()).ToArray();
            if(props.Any(p=>p==null))throw new FormatException("Cloned IVA is missing an InternalProp component");
            Log.Trace("Rebind IVA="+model.internalName+" templateProps="+template.props.Count+" clonedList="+model.props.Count+" hierarchyProps="+props.Length);
            // The clone's native module and InternalModule fields already reference
            // the clone. Reuse them, replacing only prop identity and assignment.
            model.props=props.ToList();model.seats=new List<InternalSeat>();model.internalConfig=Configuration.Copy(template.internalConfig);
            for(int index=0;index<props.Length;index++)
            {
                var cloned=props[index];var original=templateProps[index];
                cloned.internalModel=model;
                cloned.propID=original.propID;
                // An ordinal set of PROP names in the template's config. When Identity returns
                // null, the original propName and hasModel are kept, and a resolved identity
                // forces hasModel true.
                var definitionNames=new HashSet<string>(template.internalConfig.GetNodes("PROP").Select(n=>n.GetValue("name")),StringComparer.Ordinal);
                string identity=PropMapping.Identity(new PropMapping.Candidate{FieldName=original.propName,ObjectName=original.gameObject.name},definitionNames);
                cloned.propName=identity??original.propName;
                cloned.hasModel=identity!=null||original.hasModel;
                var sourceModules=original.GetComponents<InternalModule>();
                var clonedModules=cloned.GetComponents<InternalModule>();
                cloned.internalModules=new List<InternalModule>();
                // Uses the original's registered module list if it has one, and otherwise every
                // InternalModule component on the original.
                var sourceModuleList=original.internalModules.Count>0?original.internalModules:sourceModules.ToList();
                foreach(var sourceModule in sourceModuleList)
                {
                    // Modules are matched by component position. For example, if the original has
                    // components [A,B] and B is listed, index 1 must be a B-typed component on the
                    // clone, or the method throws.
                    int moduleIndex=Array.IndexOf(sourceModules,sourceModule);
                    if(moduleIndex<0||moduleIndex>=clonedModules.Length||clonedModules[moduleIndex].GetType()!=sourceModule.GetType())throw new FormatException("Internal module mapping changed: "+original.propName);
                    var clonedModule=clonedModules[moduleIndex];
                    clonedModule.internalProp=cloned;
                    clonedModule.moduleID=sourceModule.moduleID;
                    cloned.internalModules.Add(clonedModule);
                    // Seats are rebuilt from the clone's own modules, which is why model.seats was
                    // reset above.
                    if(clonedModule is InternalSeat seat)model.seats.Add(seat);
                }
                // Only props whose identity has catalog module config are restored. The config is
                // merged with the original's source PROP node when the original had a binding, and
                // with null otherwise.
                if(identity!=null&&catalog.Props.TryGetValue(identity,out var modules))
                {
                    ConfigNode originalPlacement;
                    PropModuleConfiguration.Restore(cloned,PropModuleConfiguration.Merge(modules,bindings.TryGetValue(original,out originalPlacement)?originalPlacement:null),original);
                }
                Log.Trace("Prop "+index+" name="+cloned.propName+" path="+Path(model.transform,cloned.transform)+" modules="+cloned.internalModules.Count);
            }
        }
        #region Layout updater contract
        public static void Preflight(ConfigNode snapshot,Catalog catalog)
        {
            // Prefab lookup is read-only. PropMapping owns name/field/single-geometry
            // identity so reconnected edits remain usable across template changes.
            var layout=snapshot.GetNode("UIVA_LAYOUT");
            // The internal value of the layout names both the prefab and the catalog entry. A
            // prefab lookup that returns nothing is rejected here.
            var prefab=PartLoader.GetInternalPart(layout.GetValue("internal"));if(prefab==null)throw new FormatException("Internal prefab is unavailable");
            var bindings=Bindings(prefab,catalog.Internals[layout.GetValue("internal")]);
            FreeIvaCompatibility.ReconnectPaths(layout,catalog.Internals[layout.GetValue("internal")],bindings);
            // Here, unlike in Apply, an edit without a path value also fails the comparison, so
            // every non-missing edit must carry the exact bound path.
            foreach(var e in layout.GetNodes("PROP_EDIT").Where(n=>!FreeIvaCompatibility.Missing(n)))
            {
                var b=RequireBinding(bindings,int.Parse(e.GetValue("index")));
                if(e.GetValue("path")!=b.Path)throw new FormatException("Prop hierarchy mismatch: "+b.Name);
            }
            foreach(var add in layout.GetNodes("PROP_ADD"))
            {
                if(FreeIvaCompatibility.Missing(add))continue;
                // Optional additions whose prop is absent from the catalog are skipped, not
                // treated as errors.
                if(FreeIvaCompatibility.Optional(add)&&!catalog.Props.ContainsKey(add.GetValue("name")))continue;
                if(add.HasValue("cloneIndex"))RequireBinding(bindings,int.Parse(add.GetValue("cloneIndex")));
                if(!PartLoader.Instance.internalProps.Any(p=>p.propName==add.GetValue("name")))throw new FormatException("Prop prefab is unavailable: "+add.GetValue("name"));
                if(!catalog.Props.ContainsKey(add.GetValue("name")))throw new FormatException("Missing prop: "+add.GetValue("name"));
            }
        }
        public static Transform Apply(InternalModel model,ConfigNode snapshot,Catalog catalog)
        {
            // The snapshot version must equal "2" exactly.
            if(snapshot.GetValue("version")!="2")throw new FormatException("Unsupported preset format; version 2 required");
            var layout=snapshot.GetNode("UIVA_LAYOUT");
            var source=catalog.Internals[layout.GetValue("internal")];
            var bindings=Bindings(PartLoader.GetInternalPart(layout.GetValue("internal")),source);
            // Paths are resolved on the live model before its children are regrouped below. After
            // grouping, every path would need one extra leading level.
            var propsByIndex=bindings.ToDictionary(b=>b.Index,b=>At(model.transform,b.Path).GetComponent<InternalProp>());
            foreach(var e in layout.GetNodes("PROP_EDIT").Where(n=>!FreeIvaCompatibility.Missing(n)))
            {
                var b=RequireBinding(bindings,int.Parse(e.GetValue("index")));
                if(e.HasValue("path")&&e.GetValue("path")!=b.Path)throw new FormatException("Prop hierarchy mismatch: "+b.Name);
            }
            // Group every existing child; this valid addition does not rewrite them.
            var children=model.transform.Cast<Transform>().ToArray();
            Transform group=LayoutCoordinates.CreateGroup(model.transform);
            foreach(var child in children)child.SetParent(group,false);
            foreach(var e in layout.GetNodes("PROP_EDIT").Where(n=>!FreeIvaCompatibility.Missing(n)))
            {
                InternalProp p=propsByIndex[int.Parse(e.GetValue("index"))];
                // Only the exact value "true" deletes; any other value treats the node as a
                // transform edit.
                if(e.GetValue("delete")=="true")
                {
                    foreach(var r in p.GetComponentsInChildren<Renderer>(true))r.enabled=false;
                    foreach(var c in p.GetComponentsInChildren<Collider>(true))c.enabled=false;
                    (model.GetComponent<DeletedPropVisibility>()??model.gameObject.AddComponent<DeletedPropVisibility>()).Track(p.gameObject);
                    // Do not destroy geometry that no-reparent modules may still use.
                }
                else Delta(p.transform,e);
            }
            foreach(var add in layout.GetNodes("PROP_ADD"))
            {
                if(FreeIvaCompatibility.Missing(add))continue;
                if(FreeIvaCompatibility.Optional(add)&&!catalog.Props.ContainsKey(add.GetValue("name")))continue;
                LayoutEngine.Binding cloneSource=add.HasValue("cloneIndex")?RequireBinding(bindings,int.Parse(add.GetValue("cloneIndex"))):null;if(cloneSource!=null&&cloneSource.Name!=add.GetValue("name"))throw new FormatException("Clone source name mismatch");
                // A clone copies the source PROP node, which carries its module config, while a
                // plain addition starts from an empty PROP node.
                ConfigNode node=cloneSource==null?new ConfigNode("PROP"):Configuration.Copy(source.GetNodes("PROP")[cloneSource.Index]);
                // Placement is reset to identity because the position comes from parenting and
                // from the delta or wrapper applied afterwards.
                node.SetValue("name",add.GetValue("name"),true);node.SetValue("position","0,0,0",true);node.SetValue("rotation","0,0,0,1",true);node.SetValue("scale","1,1,1",true);
                var prop=model.AddProp(node)??throw new FormatException("Cannot create prop "+add.GetValue("name"));
                PropModuleConfiguration.Restore(prop,catalog.Props[add.GetValue("name")],null);
                if(cloneSource!=null)
                {
                    // If the source prop was wrapped by Delta, its parent is UIVA_Delta. Going up
                    // two levels reaches the baseline's parent, so the clone becomes a sibling of
                    // the source's baseline.
                    var parent=propsByIndex[cloneSource.Index].transform.parent;if(parent.name=="UIVA_Delta")parent=parent.parent.parent;prop.transform.SetParent(parent,false);
                    // The pose comes from the prefab prop held by the binding, because a wrapped
                    // live prop's own local pose was reset to identity by Delta.
                    prop.transform.localPosition=cloneSource.Prop.transform.localPosition;prop.transform.localRotation=cloneSource.Prop.transform.localRotation;prop.transform.localScale=cloneSource.Prop.transform.localScale;
                    Delta(prop.transform,add);
                }
                else
                {
                    // Unconstrained additions get a wrapper under the group, and the wrapper
                    // carries the addition's recorded transform.
                    var wrapper=new GameObject("UIVA_AddedPlacement").transform;
                    wrapper.SetParent(group,false);prop.transform.SetParent(wrapper,false);Configuration.ApplyTransform(wrapper,add);
                }
            }
            var seatNodes=layout.GetNodes("SEAT");
            if(seatNodes.Length>0)
            {
                // Rebuild every whole-seat record before any seat Start uses model.seats.
                var oldSeats=model.seats.ToArray();model.seats.Clear();
                foreach(var seat in oldSeats)foreach(var p in model.props)p.internalModules.Remove(seat);
                // Slots are ordered numerically, so slot 10 comes after slot 2, and the order of
                // AddPropModule calls follows that.
                foreach(var node in seatNodes.OrderBy(n=>int.Parse(n.GetValue("slot"))))
                {
                    var seat=new GameObject("UIVA_Seat_"+node.GetValue("slot")).transform;seat.SetParent(group,false);Configuration.ApplyTransform(seat,node);
                    var moduleNode=node.HasNode("MODULE")?Configuration.Copy(node.GetNode("MODULE")):new ConfigNode("MODULE");
                    // The generated seat transform is referenced by name, and a missing eyeOffset
                    // falls back to "0,0,0".
                    moduleNode.SetValue("name","InternalSeat",true);moduleNode.SetValue("seatTransformName",seat.name,true);moduleNode.SetValue("kerbalEyeOffset",node.GetValue("eyeOffset")??"0,0,0",true);
                    model.AddPropModule(moduleNode);
                }
            }
            // The snapshot's overall transform goes on the group last, after every edited, added
            // and seat transform has been placed inside it.
            Configuration.ApplyTransform(group,snapshot.GetNode("TRANSFORM"));
            Log.Trace("Flight coordinate basis IVA="+model.internalName+" rootScale="+model.transform.localScale+" layoutPosition="+group.localPosition+" layoutScale="+group.localScale);
            return group;
        }
        #endregion
    }
}
