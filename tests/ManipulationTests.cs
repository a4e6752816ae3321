/*
 * Tests of the editor's manipulation parts: the pure math of snapping, scaling and angle wrapping,
 * the gizmo's hit testing against a real camera, and splitting a seat matrix into position,
 * rotation and scale. In the gizmo test, Configure must be called again whenever the mode, the
 * local flag or the target pose changes, since all three change which handle lies under a screen
 * point.
 */
using System;
using UnityEngine;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    // In the Game collection because the gizmo builds engine objects, which the process shares.
    [Collection("Game")]
    public class ManipulationTests
    {
        [Fact]
        public void ManipulationMathClampsSnapsAndWraps()
        {
            // Distance to the segment from (0,0) to (10,0): a point before the start measures to
            // the start (3,4 gives 5), a point above the middle measures straight down (3), and a
            // near-zero segment behaves as a point.
            Assert.Equal(5f, ManipulationMath.ScreenSegmentDistance(new Vector2(-3, 4), Vector2.zero, new Vector2(10, 0)), 4);
            Assert.Equal(3f, ManipulationMath.ScreenSegmentDistance(new Vector2(5, 3), Vector2.zero, new Vector2(10, 0)), 4);
            Assert.Equal(5f, ManipulationMath.ScreenSegmentDistance(new Vector2(3, 4), Vector2.zero, new Vector2(0.01f, 0)), 4);
            // Snap rounds halves away from zero (2.5 to 3, -2.5 to -3), and with the flag off
            // returns the value unchanged.
            Assert.Equal(3f, ManipulationMath.Snap(2.5f, 1f, true));
            Assert.Equal(-3f, ManipulationMath.Snap(-2.5f, 1f, true));
            Assert.Equal(0.15f, ManipulationMath.Snap(0.149f, 0.05f, true), 5);
            Assert.Equal(0.149f, ManipulationMath.Snap(0.149f, 0.05f, false));
            // Worked numbers: a drag of 50 gives e^0.5 snapped to the 0.05 step, 1.65; an
            // unsnapped 5000 is capped at e^13; -500 is floored at 0.001.
            Assert.Equal(1.65f, ManipulationMath.ScaleFactor(50, 0.05f, true), 5);
            Assert.Equal((float)Math.Exp(13), ManipulationMath.ScaleFactor(5000, 0.05f, false), 0);
            Assert.Equal(0.001f, ManipulationMath.ScaleFactor(-500, 0.05f, true));
            // ScaleValue saturates: an overflowing product gives float.MaxValue and an
            // underflowing one float.Epsilon, never infinity or zero.
            Assert.Equal(float.MaxValue, ManipulationMath.ScaleValue(1e30f, 1e20f));
            Assert.Equal(float.Epsilon, ManipulationMath.ScaleValue(1e-30f, 1e-30f));
            // AngleDelta takes the short signed way round: 170 to -170 is +20, and 630 wraps to
            // 270, which is -90 from 0.
            Assert.Equal(20f, ManipulationMath.AngleDelta(170, -170));
            Assert.Equal(-20f, ManipulationMath.AngleDelta(-170, 170));
            Assert.Equal(-90f, ManipulationMath.AngleDelta(0, 630));
        }

        [Fact]
        public void GizmoPickFindsAxesPlanesRingsAndCentre()
        {
            // The camera sits at the origin looking down +z over a 400 px square view; the target
            // is 3 ahead and rolled 90° about z.
            var camera = new GameObject("test camera").AddComponent<Camera>();
            camera.fieldOfView = 60f; camera.aspect = 1f; camera.nearClipPlane = 0.1f;
            var target = new GameObject("test target").transform;
            target.position = new Vector3(0, 0, 3);
            target.rotation = Quaternion.Euler(0, 0, 90);
            var rect = new Rect(0, 0, 400, 400);
            var gizmo = new GizmoController();
            try
            {
                // The gizmo spans 90 px: the X arrow runs right of (200,200), Y up, Z away from the camera.
                gizmo.Configure(target, 0, false, camera, rect.height, -1, -1);
                // Picks here: 0 is the X arrow, 1 the Y arrow, and 5 the handle at (225,175)
                // between them. A point 4 px off the X arrow still hits it; 15 px off is a miss,
                // -1.
                Assert.Equal(0, gizmo.Pick(new Vector2(250, 204), rect, camera));
                Assert.Equal(1, gizmo.Pick(new Vector2(200, 150), rect, camera));
                Assert.Equal(5, gizmo.Pick(new Vector2(225, 175), rect, camera));
                Assert.Equal(-1, gizmo.Pick(new Vector2(250, 215), rect, camera));
                // With the local flag, the axes follow the target's 90° roll, so the arrow
                // pointing up on screen is now X.
                gizmo.Configure(target, 0, true, camera, rect.height, -1, -1);
                Assert.Equal(0, gizmo.Pick(new Vector2(200, 150), rect, camera));
                // Mode 1 has rings: (264,136) hits ring 2, and (150,202), left of centre, hits
                // ring 1.
                gizmo.Configure(target, 1, false, camera, rect.height, -1, -1);
                Assert.Equal(2, gizmo.Pick(new Vector2(264, 136), rect, camera));
                Assert.Equal(1, gizmo.Pick(new Vector2(150, 202), rect, camera));
                gizmo.Configure(target, 2, false, camera, rect.height, -1, -1);
                // Mode 2 adds a centre handle, index 6.
                Assert.Equal(6, gizmo.Pick(new Vector2(201, 201), rect, camera));
                Assert.Equal(0, gizmo.Pick(new Vector2(200, 150), rect, camera)); // Scale always uses the target's axes: X is up.
                // With the target behind the camera nothing is picked, not even at the screen
                // centre.
                target.position = new Vector3(0, 0, -3);
                gizmo.Configure(target, 2, false, camera, rect.height, -1, -1);
                Assert.Equal(-1, gizmo.Pick(new Vector2(200, 200), rect, camera));
            }
            finally { gizmo.Dispose(); UnityEngine.Object.DestroyImmediate(camera.gameObject); UnityEngine.Object.DestroyImmediate(target.gameObject); }
        }

        /// <summary>
        /// q and -q are the same rotation, so rotations match when the absolute dot product is 1
        /// rather than component by component.
        /// </summary>
        static void AssertSameRotation(Quaternion expected, Quaternion actual) =>
            Assert.Equal(1f, Math.Abs(expected.x * actual.x + expected.y * actual.y + expected.z * actual.z + expected.w * actual.w), 4);

        [Fact]
        public void CaptureSeatSplitsRigidScaledMatricesAndRefusesOthers()
        {
            // A general rotation plus 180° turns about each axis, each with the non-uniform scale
            // (2,0.5,1), must come back as the same position, scale and rotation.
            foreach (Quaternion rotation in new[] { Quaternion.Euler(10, 20, 30), Quaternion.Euler(180, 0, 0), Quaternion.Euler(0, 180, 0), Quaternion.Euler(0, 0, 180) })
            {
                var node = new ConfigNode("SEAT");
                LayoutCoordinates.CaptureSeat(node, Matrix4x4.TRS(new Vector3(1, 2, 3), rotation, new Vector3(2, 0.5f, 1)));
                Assert.Equal(new Vector3(1, 2, 3), Configuration.Vector(node, "position", Vector3.zero));
                Vector3 scale = Configuration.Vector(node, "scale", Vector3.zero);
                Assert.Equal(2f, scale.x, 4); Assert.Equal(0.5f, scale.y, 4); Assert.Equal(1f, scale.z, 4);
                AssertSameRotation(rotation, Configuration.Rotation(node));
            }
            // Refused inputs: a negative scale, a zero scale, a shear term, and a NaN in the
            // translation.
            Matrix4x4 shear = Matrix4x4.identity; shear[0, 1] = 0.5f;
            Matrix4x4 nan = Matrix4x4.identity; nan[1, 3] = float.NaN;
            foreach (Matrix4x4 bad in new[] { Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(-1, 1, 1)),
                Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1, 0, 1)), shear, nan })
            {
                var node = new ConfigNode("SEAT");
                Assert.Throws<FormatException>(() => LayoutCoordinates.CaptureSeat(node, bad));
                // A refused matrix writes no position to the node.
                Assert.False(node.HasValue("position"));
            }
        }
    }
}
