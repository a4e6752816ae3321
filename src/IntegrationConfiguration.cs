/*
 * Validates the INTEGRATION block of a layout snapshot and lists the camera slots that a layout's
 * props require. Validate throws FormatException at the first rule it finds broken and runs the
 * MAS validation even when no INTEGRATION block exists. Slots looks up the layout's internal in
 * the catalog and gathers the CAMERA_REF transforms of its catalogued props.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor
{
    public static class IntegrationConfiguration
    {
        public static void Validate(ConfigNode snapshot)
        {
            // Two or more blocks are rejected; no block at all is allowed and ends validation
            // after the MAS check.
            if (snapshot.GetNodes("INTEGRATION").Length > 1) throw new FormatException("Duplicate INTEGRATION block");
            MASConfiguration.Validate(snapshot);
            ConfigNode root = snapshot.GetNode("INTEGRATION");
            if (root == null) return;
            HashSet<string> slots = new HashSet<string>(StringComparer.Ordinal);
            foreach (ConfigNode camera in root.GetNodes("CAMERA"))
            {
                string slot = Configuration.Required(camera, "slot");
                // A slot may hold only letters, digits and underscores and must be unique under
                // ordinal comparison, so "Cam" and "cam" are different slots.
                if (slot.Any(c => !char.IsLetterOrDigit(c) && c != '_') || !slots.Add(slot)) throw new FormatException("Invalid or duplicate camera slot: " + slot);
                if (slot == "CurrentReferenceDockingPortCamera") throw new FormatException("Reserved RPM virtual camera slot");
                string provider = Configuration.Required(camera, "provider"), source = Configuration.Required(camera, "source");
                if (provider != "rpm" && provider != "hullcam") throw new FormatException("Unknown camera provider: " + provider);
                if (source != "local" && source != "existing-rpm" && source != "existing-hullcam") throw new FormatException("Unknown camera source: " + source);
                // When present, enabled must be exactly "true" or "false".
                if (camera.HasValue("enabled") && camera.GetValue("enabled") != "false" && camera.GetValue("enabled") != "true") throw new FormatException("Invalid camera enabled flag");
                // A source other than local needs a camera value unless it is explicitly disabled;
                // a missing enabled value counts as enabled.
                if (source != "local" && camera.GetValue("enabled") != "false") Configuration.Required(camera, "camera");
                // Together with the checks above, this leaves rpm valid with every source and
                // hullcam valid only with local or existing-hullcam.
                if (provider == "hullcam" && source == "existing-rpm") throw new FormatException("Choose a HullCam source or a local position for HullCam output");
                // Parsed only so that malformed values throw; the results are discarded.
                Configuration.Vector(camera, "position", Vector3.zero);
                Configuration.Rotation(camera, "rotation");
                if (provider == "hullcam" && source == "existing-hullcam")
                {
                    Vector3 copiedPosition = Configuration.Vector(camera, "position", Vector3.zero);
                    Quaternion copiedRotation = Configuration.Rotation(camera, "rotation");
                    // A copied HullCam must carry no offset. Position (0.001,0,0) gives a squared
                    // length of 1e-6, which is above 1e-8 and is rejected. The rotation test
                    // ignores w, so any identity quaternion passes.
                    if (copiedPosition.sqrMagnitude > 1e-8f || copiedRotation.x * copiedRotation.x + copiedRotation.y * copiedRotation.y + copiedRotation.z * copiedRotation.z > 1e-8f)
                        throw new FormatException("Existing HullCam position belongs to its source part; use RPM output to create an offset view");
                }
            }
        }

        public static IEnumerable<string> Slots(ConfigNode layout, Catalog catalog)
        {
            // Returns an empty sequence when the layout's internal is not in the catalog;
            // otherwise the query is evaluated lazily.
            if (!catalog.Internals.TryGetValue(layout.GetValue("internal"), out ConfigNode source)) return Enumerable.Empty<string>();
            return PropIntegration.PropNames(layout, source)
                .Where(catalog.Props.ContainsKey)
                .SelectMany(n => PropIntegration.Requirements(catalog.Props[n]))
                .Where(n => n.name == "CAMERA_REF")
                .Select(n => n.GetValue("transform"))
                .Where(n => !string.IsNullOrEmpty(n) && n != "CurrentReferenceDockingPortCamera")
                .Distinct(StringComparer.Ordinal);
        }
    }
}
