/*
 * Checks how Catalog.Read merges user config files. Each test writes files under
 * Catalog.UserDirectory, reads the catalog once, and asserts on Layouts, Presets, Defaults,
 * Disabled, Sources and Errors. Node and Default build the config text the tests write.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, so the catalog tests never share
    /// UserDirectory with another running test.
    /// </summary>
    [Collection("Game")]
    public class CatalogTests
    {
        /// <summary>
        /// Takes path and contents in turn, so the array length must be even. Paths are relative to
        /// Catalog.UserDirectory and may name subfolders such as Active, which are created before
        /// writing.
        /// </summary>
        static Catalog Read(params string[] files)
        {
            Game.Part("exampleCabin");
            for (int i = 0; i < files.Length; i += 2)
            {
                string path = Path.Combine(Catalog.UserDirectory, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, files[i + 1]);
            }
            // The finally block deletes the whole user directory even when Catalog.Read throws, so
            // no file reaches the next test.
            try { return Catalog.Read(); }
            finally { Directory.Delete(Catalog.UserDirectory, true); }
        }

        /// <summary>
        /// Every node gets version 2 and the given id, and semicolons split the values into lines.
        /// For example, Node("UIVA_PRESET", "P1", "part = x;layout = L1") puts part and layout on
        /// separate lines.
        /// </summary>
        static string Node(string kind, string id, string values) => kind + "\n{\n version = 2\n id = " + id + "\n" + values.Replace(";", "\n") + "\n}\n";
        static string Default(string id, string part, string preset, bool managed = false)
            => Node("UIVA_DEFAULT", id, "part = " + part + ";preset = " + preset + (managed ? ";managed = true" : ""));

        [Fact]
        public void DuplicateDefinitionIdsDropEveryCopy()
        {
            // P1 appears in a, b and c. X is a layout in a and a preset in b, so IDs clash across
            // node kinds. P3 is written by hand with version 1.
            Catalog catalog = Read(
                "a.cfg", Node("UIVA_LAYOUT", "L1", "internal = ExampleCabinSpace") + Node("UIVA_PRESET", "P1", "part = exampleCabin;layout = L1")
                    + Node("UIVA_LAYOUT", "X", "internal = ExampleCabinSpace"),
                "b.cfg", Node("UIVA_PRESET", "P1", "part = exampleCabin;layout = L1") + Node("UIVA_PRESET", "X", "part = exampleCabin;layout = X"),
                "c.cfg", Node("UIVA_PRESET", "P1", "part = exampleCabin;layout = L1") + "UIVA_PRESET\n{\n version = 1\n id = P3\n}\n");
            Assert.True(catalog.Layouts.ContainsKey("L1"));
            Assert.False(catalog.Presets.ContainsKey("P1"));
            Assert.False(catalog.Layouts.ContainsKey("X") || catalog.Presets.ContainsKey("X"));
            // Three copies of P1 give two duplicate errors, and none of the copies survives.
            Assert.Equal(2, catalog.Errors.Count(e => e.EndsWith("Duplicate definition ID: P1")));
            Assert.Contains(catalog.Errors, e => e.EndsWith("Duplicate definition ID: X"));
            Assert.Contains(catalog.Errors, e => e.EndsWith("Unsupported preset format; version 2 required"));
            Assert.False(catalog.Presets.ContainsKey("P3"));
        }

        [Fact]
        public void ManagedAndUnmanagedDefaultsFollowConflictRules()
        {
            // Part five is listed only in a UIVA_DISABLED node, which carries no version or id.
            Catalog catalog = Read(
                "a.cfg", Default("d1", "two", "p", true) + Default("d2", "two", "q") + Default("d3", "three", "p") + Default("d4", "three", "q")
                    + Default("d5", "four", "p", true) + Default("d6", "four", "q", true) + Default("d7", "six", "p") + Node("UIVA_DEFAULT", "d8", "part = seven")
                    + "UIVA_DISABLED\n{\n part = five\n}\n",
                "z.cfg", Default("u1", "one", "unmanaged") + Default("u3", "three", "late"),
                "Active/m.cfg", Default("m1", "one", "managed", true) + Default("m3", "three", "active", true));
            // Active files load last, so the managed default replaces the unmanaged one.
            Assert.Equal("managed", catalog.Defaults["one"]);
            // Part two gets a managed and an unmanaged default in one file, and part four gets two
            // managed ones. Both end with no default and a Multiple defaults error.
            Assert.False(catalog.Defaults.ContainsKey("two"));
            Assert.Contains(catalog.Errors, e => e.EndsWith("Multiple defaults for two"));
            // Two unmanaged defaults conflict; a later unmanaged one is refused; a managed one clears the conflict.
            Assert.Contains(catalog.Errors, e => e.EndsWith("Conflicting defaults for three"));
            Assert.Equal("active", catalog.Defaults["three"]);
            Assert.False(catalog.Defaults.ContainsKey("four"));
            Assert.Contains(catalog.Errors, e => e.EndsWith("Multiple defaults for four"));
            Assert.Equal("p", catalog.Defaults["six"]);
            Assert.False(catalog.Defaults.ContainsKey("seven"));
            Assert.Contains(catalog.Errors, e => e.EndsWith("Missing preset in UIVA_DEFAULT"));
            Assert.Contains("five", catalog.Disabled);
            // Sources keys join the node kind and the id. u3 was refused, so only m3 is recorded
            // for part three.
            Assert.True(catalog.Sources.ContainsKey("UIVA_DEFAULT:m3") && !catalog.Sources.ContainsKey("UIVA_DEFAULT:u3"));
        }
    }
}
