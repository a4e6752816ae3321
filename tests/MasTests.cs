/*
 * Tests of the integration with an avionics plugin whose types live in the AvionicsSystems
 * namespace: a full host run, choosing and sanitising a flight computer profile, validating it,
 * the stable computer id, binding to the plugin through reflection, and which saved modules are
 * transient. FakeMas uses Reflection.Emit to build throwaway assemblies of the same shape, so Bind
 * can be tried against present and missing members.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    public class MasTests
    {
        /// <summary>
        /// A cabin without a computer of its own gets one generated and left out of saves, while
        /// the pod reuses its native computer, which is saved.
        /// </summary>
        [Fact]
        public void GeneratedComputerStartsPropsAndIsLeftOutOfSaves()
        {
            var host = new HostSession("mas");
            string output = host.Run("editor exampleMASCabin exampleMASPod", "launcher", "click exampleMASPod", "click Apply for Part",
                "click IVA : Example MAS Pod", "click exampleMASCabin", "click Props", "click ExampleMASFaultyMonitor", "click Apply for Part",
                "flight exampleMASCabin 1", "save", "flight exampleMASPod 1", "save");
            Assert.Contains("MAS adapter connected", output);
            // Splits the output into two parts: the cabin part runs from its flight command up to
            // where the pod's flight command begins.
            string cabin = output.Substring(output.IndexOf("> flight exampleMASCabin")), pod = output.Substring(output.IndexOf("> flight exampleMASPod"));
            cabin = cabin.Substring(0, cabin.Length - pod.Length);
            Assert.Contains("MAS profile | Automatically configured", cabin);
            Assert.Contains("MAS computer | Connected / actual operation unverified | Generated ID=", cabin);
            Assert.Contains("MAS Prop 1 ExampleMASMonitor MASMonitor | Connected / actual operation unverified", cabin);
            Assert.Contains("ExampleMASFaultyMonitor MASMonitor | Initialization warning | MASMonitor: unknown page ExampleMissingPage", cabin);
            Assert.Contains("ExampleMASFaultyMonitor MASMonitor | Prop initialization failed", cabin);
            // After save, the generated computer module must not appear in the saved cabin.
            Assert.DoesNotContain("name = MASFlightComputer", cabin.Substring(cabin.IndexOf("> save")));
            Assert.Contains("MAS computer | Connected / actual operation unverified | Native reused ID=", pod);
            Assert.Contains("name = MASFlightComputer", pod.Substring(pod.IndexOf("> save")));
            string profile = host.Read("GameData/UniversalIVAEditor/UserPresets/Active/exampleMASCabin.cfg");
            // The cabin's profile records the pod it copied the module from, with requiresPower
            // set to false.
            Assert.Matches(@"source = original\s+sourcePart = exampleMASPod\s+MODULE\s*\{\s*name = MASFlightComputer\s+requiresPower = false", profile);
            Assert.Contains("exampleBacklight = 1", profile);
        }

        /// <summary>
        /// Minimal snapshot whose layout targets the internal Space; a donor must list that name to
        /// match.
        /// </summary>
        static readonly ConfigNode Layout = Game.Node("S { UIVA_LAYOUT { internal = Space } }");
        /// <summary>
        /// A full computer module; extra is added inside its braces. The first test below shows
        /// that only name and requiresPower survive sanitising.
        /// </summary>
        static ConfigNode Computer(string extra = "") => Game.Node("MODULE { name = MASFlightComputer\n flightComputerId = x\n persistentId = 7\n isEnabled = True\n shipDescription = d\n " + extra + " }");
        static MASConfiguration.Candidate Donor(string part, ConfigNode module, params string[] internals) => new MASConfiguration.Candidate { Part = part, Module = module, Internals = internals };

        /// <summary>
        /// Order of choice: a module already on the part, then a profile saved in the snapshot,
        /// then the first matching donor, then built-in defaults.
        /// </summary>
        [Fact]
        public void SelectPrefersExistingThenSavedThenFirstMatchingDonorThenDefaults()
        {
            // With a native module, the profile is marked native and keeps the part name as
            // sourcePart.
            ConfigNode native = MASConfiguration.Select(Layout, Computer("requiresPower = false"), "pod", new MASConfiguration.Candidate[0]);
            Assert.Equal("native", native.GetValue("source"));
            Assert.Equal("pod", native.GetValue("sourcePart"));
            ConfigNode module = native.GetNode("MODULE");
            Assert.Equal(new[] { "name", "requiresPower" }, module.values.Select(v => v.name));
            // Sanitize refuses a module of another type.
            Assert.Throws<FormatException>(() => MASConfiguration.Sanitize(Game.Node("MODULE { name = MASMonitor }")));

            ConfigNode saved = Game.Node("S { UIVA_LAYOUT { internal = Space }\n INTEGRATION { MAS { source = original\n sourcePart = old\n MODULE { name = MASFlightComputer\n flightComputerId = y } } } }");
            // A saved profile wins over the donor list and comes back sanitised, without
            // flightComputerId.
            ConfigNode kept = MASConfiguration.Select(saved, null, "cabin", new[] { Donor("a", Computer(), "Space") });
            Assert.Equal("old", kept.GetValue("sourcePart"));
            Assert.Null(kept.GetNode("MODULE").GetValue("flightComputerId"));
            // A saved profile naming the wrong module type throws instead of falling back.
            saved.GetNode("INTEGRATION").GetNode("MAS").GetNode("MODULE").SetValue("name", "MASMonitor");
            Assert.Throws<FormatException>(() => MASConfiguration.Select(saved, null, "cabin", new MASConfiguration.Candidate[0]));

            // c and b list Space, B lists Other, A has no module, and 0 lists no internals. b wins
            // over c, so donors are taken in ordinal part-name order (0, A, B, b, c) and the first
            // match is used.
            var donors = new[] { Donor("c", Computer("tag = c"), "Space"), Donor("B", Computer("tag = B"), "Other"), Donor("A", null, "Space"),
                new MASConfiguration.Candidate { Part = "0", Module = Computer("tag = 0") }, Donor("b", Computer("tag = b"), "Space") };
            ConfigNode donor = MASConfiguration.Select(Layout, null, "cabin", donors);
            Assert.Equal("original", donor.GetValue("source"));
            Assert.Equal("b", donor.GetValue("sourcePart"));
            Assert.Equal("b", donor.GetNode("MODULE").GetValue("tag"));

            // With b and c gone, no donor matches: source is default, sourcePart is absent, and
            // requiresPower is True.
            ConfigNode defaults = MASConfiguration.Select(Layout, null, "cabin", donors.Skip(1).Take(3));
            Assert.Equal("default", defaults.GetValue("source"));
            Assert.False(defaults.HasValue("sourcePart"));
            Assert.Equal("True", defaults.GetNode("MODULE").GetValue("requiresPower"));
        }

        [Fact]
        public void ValidateAcceptsOneComputerProfileOnly()
        {
            // Valid: no integration at all, or one MAS node with one MASFlightComputer module.
            MASConfiguration.Validate(Layout);
            MASConfiguration.Validate(Game.Node("S { INTEGRATION { MAS { MODULE { name = MASFlightComputer } } } }"));
            // Refused: two MAS nodes, a MAS node with no module, two modules, and a module of
            // another type.
            foreach (string bad in new[] { "MAS { MODULE { name = MASFlightComputer } }\n MAS { MODULE { name = MASFlightComputer } }", "MAS { source = default }",
                "MAS { MODULE { name = MASFlightComputer }\n MODULE { name = MASFlightComputer } }", "MAS { MODULE { name = MASComponent } }" })
                Assert.Throws<FormatException>(() => MASConfiguration.Validate(Game.Node("S { INTEGRATION { " + bad + " } }")));
        }

        [Fact]
        public void ComputerIdIsStablePerPartAndWaitsForAnIdentity()
        {
            // Expected id: the SHA-256 of the prefixed persistent id, with its first 16 bytes read
            // as a Guid and printed in D format.
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("UniversalIVAEditor.MAS/v1:42"));
            Assert.Equal(new Guid(hash.Take(16).ToArray()).ToString("D"), MASConfiguration.ComputerId(42));
            Assert.NotEqual(MASConfiguration.ComputerId(42), MASConfiguration.ComputerId(43));
            // A persistent id of 0 throws rather than being hashed.
            Assert.Throws<InvalidOperationException>(() => MASConfiguration.ComputerId(0));
        }

        /// <summary>
        /// Gives each fake assembly a distinct name.
        /// </summary>
        static int fakes;
        /// <summary>
        /// Passing false for either flag leaves out one member that Bind checks: the initialized
        /// setter, or the MASMonitor type.
        /// </summary>
        static Assembly FakeMas(bool initializedSetter, bool monitor)
        {
            ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("FakeMas" + ++fakes), AssemblyBuilderAccess.Run).DefineDynamicModule("FakeMas");
            // Each method body only returns false, null or nothing, depending on its return type.
            MethodBuilder Method(TypeBuilder t, string name, Type ret = null, bool isStatic = false, params Type[] args)
            {
                MethodBuilder m = t.DefineMethod(name, MethodAttributes.Public | (isStatic ? MethodAttributes.Static : 0), ret ?? typeof(void), args);
                ILGenerator il = m.GetILGenerator();
                if (ret == typeof(bool)) il.Emit(OpCodes.Ldc_I4_0); else if (ret != null) il.Emit(OpCodes.Ldnull);
                il.Emit(OpCodes.Ret);
                return m;
            }
            void Flag(TypeBuilder t, string name, bool isStatic, bool setter)
            {
                PropertyBuilder p = t.DefineProperty(name, PropertyAttributes.None, typeof(bool), null);
                p.SetGetMethod(Method(t, "get_" + name, typeof(bool), isStatic));
                if (setter) p.SetSetMethod(Method(t, "set_" + name, null, isStatic, typeof(bool)));
            }
            // Each fake type goes in AvionicsSystems and is created before the assembly is
            // returned.
            void Make(string name, Type parent, Action<TypeBuilder> members)
            {
                TypeBuilder t = module.DefineType("AvionicsSystems." + name, TypeAttributes.Public, parent);
                members(t);
                t.CreateType();
            }
            Make("MASFlightComputer", typeof(PartModule), t =>
            {
                Method(t, "Start"); Method(t, "OnDestroy"); Method(t, "Instance", typeof(PartModule), true, typeof(Part));
                Flag(t, "initialized", false, initializedSetter);
                foreach (string field in new[] { "flightComputerId", "script", "fcProxy" }) t.DefineField(field, typeof(object), FieldAttributes.Public);
            });
            Make("Utility", typeof(object), t => Method(t, "GetPartModuleConfigNode", typeof(ConfigNode), true, typeof(Part), typeof(string), typeof(int)));
            Make("MASPersistent", typeof(object), t => Flag(t, "PersistentsLoaded", true, false));
            Make("MASComponent", typeof(InternalModule), t => { Method(t, "Start"); Method(t, "OnDestroy"); });
            if (monitor) Make("MASMonitor", typeof(InternalModule), t => Method(t, "Start"));
            return module.Assembly;
        }

        [Fact]
        public void BindRefusesAnIncompatibleApi()
        {
            // The full fake gives start hooks for both prop types, but a destroy hook only for
            // MASComponent, the one with OnDestroy.
            MASApi api = MASApi.Bind(FakeMas(true, true));
            Assert.Equal(new[] { "MASComponent", "MASMonitor" }, api.PropStarts.Keys.Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(new[] { "MASComponent" }, api.PropDestroys.Keys.Select(t => t.Name));
            // A read-only initialized flag fails with a readiness message, and a missing
            // MASMonitor fails the prop startup check.
            Assert.Contains("readiness", Assert.Throws<MissingMemberException>(() => MASApi.Bind(FakeMas(false, true))).Message);
            Assert.Contains("Prop startup", Assert.Throws<MissingMemberException>(() => MASApi.Bind(FakeMas(true, false))).Message);
            // The editor's own assembly has no AvionicsSystems types, so Bind throws
            // TypeLoadException.
            Assert.Throws<TypeLoadException>(() => MASApi.Bind(typeof(MASApi).Assembly));
        }

        [Fact]
        public void TransientIndicesNeedTheExactSavedModuleList()
        {
            // names is the module list, and owned marks the modules that are transient.
            string[] names = { "ModuleCommand", "MASFlightComputer", "ModuleCommand", "MASFlightComputer" };
            bool[] owned = { false, true, false, true };
            // When the saved list is identical, the owned indices come back highest first: 3, then
            // 1.
            Assert.Equal(new[] { 3, 1 }, IntegrationPersistence.TransientIndices(names, names.ToArray(), owned));
            // Any difference in order, case, or length of either list or of owned gives no indices
            // at all.
            Assert.Empty(IntegrationPersistence.TransientIndices(names, names.Reverse().ToArray(), owned));
            Assert.Empty(IntegrationPersistence.TransientIndices(names, names.Select(n => n.ToLowerInvariant()).ToArray(), owned));
            Assert.Empty(IntegrationPersistence.TransientIndices(names.Take(3).ToArray(), names.Take(3).ToArray(), owned));
            Assert.Empty(IntegrationPersistence.TransientIndices(names, names.ToArray(), owned.Take(3).ToArray()));
        }
    }
}
