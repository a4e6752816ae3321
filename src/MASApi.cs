/*
 * Binds by reflection to the AvionicsSystems flight computer type, its Start, OnDestroy and
 * Instance methods, a utility config lookup, its readiness members, and the Start and OnDestroy
 * methods of prop module types. Bind fails immediately by throwing when any required member is
 * absent, so a returned instance has every field set and non-null. Ready then uses the bound
 * readiness members to test a specific computer instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace UniversalIVAEditor
{
    public sealed class MASApi
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so private lifecycle methods
        /// are found.
        /// </summary>
        const BindingFlags Flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
        public Type Computer;
        public MethodInfo ComputerStart,ComputerDestroy,PartConfig,Instance;
        public readonly Dictionary<Type,MethodInfo> PropStarts=new Dictionary<Type,MethodInfo>();
        public readonly Dictionary<Type,MethodInfo> PropDestroys=new Dictionary<Type,MethodInfo>();
        /// <summary>
        /// Walks from type up the base chain and returns the first method with that name declared
        /// on a level. A bodiless match throws instead of climbing further, and if no level
        /// declares the name it throws MissingMethodException. An overloaded name makes GetMethod
        /// throw AmbiguousMatchException.
        /// </summary>
        public static MethodInfo Declared(Type type,string method)
        {
            for(Type current=type;current!=null;current=current.BaseType)
            {
                var info=current.GetMethod(method,Flags|BindingFlags.DeclaredOnly);
                if(info!=null)return info.GetMethodBody()==null?throw new MissingMethodException("Unimplemented MAS method: "+info):info;
            }
            throw new MissingMethodException(type.FullName,method);
        }
        public PropertyInfo Initialized,PersistentsLoaded;
        public FieldInfo ComputerId,Script,Proxy;
        public static MASApi Bind(Assembly assembly)
        {
            var api=new MASApi();
            api.Computer=assembly.GetType("AvionicsSystems.MASFlightComputer",true);
            api.ComputerStart=Declared(api.Computer,"Start");
            api.ComputerDestroy=Declared(api.Computer,"OnDestroy");
            api.PartConfig=Declared(assembly.GetType("AvionicsSystems.Utility",true),"GetPartModuleConfigNode");
            api.Instance=Declared(api.Computer,"Instance");
            api.Initialized=api.Computer.GetProperty("initialized",Flags);
            api.PersistentsLoaded=assembly.GetType("AvionicsSystems.MASPersistent",true).GetProperty("PersistentsLoaded",Flags);
            api.ComputerId=api.Computer.GetField("flightComputerId",Flags);
            api.Script=api.Computer.GetField("script",Flags);
            api.Proxy=api.Computer.GetField("fcProxy",Flags);
            // The initialized property must also have a setter, even a non-public one.
            if(new object[]{api.Initialized,api.Initialized?.GetSetMethod(true),api.PersistentsLoaded,api.ComputerId,api.Script,api.Proxy}.Any(x=>x==null))throw new MissingMemberException("MAS readiness API differs from supported 1.3.7");
            // Only concrete InternalModule types that declare their own Start are recorded.
            // OnDestroy is added only when that same type declares it.
            foreach(var type in assembly.GetTypes().Where(t=>!t.IsAbstract&&typeof(InternalModule).IsAssignableFrom(t)))
            {
                if(type.GetMethod("Start",Flags|BindingFlags.DeclaredOnly)==null)continue;
                api.PropStarts.Add(type,Declared(type,"Start"));
                if(type.GetMethod("OnDestroy",Flags|BindingFlags.DeclaredOnly)!=null)api.PropDestroys.Add(type,Declared(type,"OnDestroy"));
            }
            // Both MASComponent and MASMonitor must be among the recorded types, or binding fails.
            if(!api.PropStarts.Keys.Any(t=>t.Name=="MASComponent")||!api.PropStarts.Keys.Any(t=>t.Name=="MASMonitor"))throw new MissingMemberException("MAS Prop startup API is unavailable");
            return api;
        }
        // Ignore any computer whose restore/proxy setup is incomplete.
        public bool Ready(PartModule computer)
        {
            // A computer counts as ready only when its initialized value is true and its script
            // and fcProxy fields are both non-null. A null computer is not ready.
            return computer!=null&&(bool)Initialized.GetValue(computer,null)&&Script.GetValue(computer)!=null&&Proxy.GetValue(computer)!=null;
        }
    }
}
