/*
 * Converts between layout configuration values and Unity matrices. It validates root scales,
 * builds position-rotation-scale matrices from a normalized quaternion, places an eye point
 * through a seat/body/parent chain, and splits a seat's local matrix back into position, rotation
 * and positive scale. Invalid input throws FormatException instead of being approximated.
 */
using System;
using UnityEngine;

namespace UniversalIVAEditor
{
    public static class LayoutCoordinates
    {
        public static Transform CreateGroup(Transform parent)
        {
            // Validates the parent scale first, so no child object is created under an invalid
            // scale.
            RootScale(parent.localScale);
            Transform transform = new GameObject("UIVA_LayoutTransform").transform;
            transform.SetParent(parent, false);
            return transform;
        }

        public static Vector3 RootScale(Vector3 scale)
        {
            // Each component must be finite and at least 1e-8 in magnitude; negative values pass,
            // so (1,-1,1) is accepted.
            for (int i = 0; i < 3; i++)
                if (float.IsNaN(scale[i]) || float.IsInfinity(scale[i]) || Math.Abs(scale[i]) < 1e-8f)
                    throw new FormatException("IVA root scale must be finite and nonzero");
            return scale;
        }

        public static Matrix4x4 Matrix(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // Normalized in double precision, so a non-unit quaternion such as (0,0,0,2) becomes
            // the identity, while a zero or non-finite one is rejected.
            double length = Math.Sqrt(rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w);
            if (length < 1e-8 || double.IsNaN(length) || double.IsInfinity(length)) throw new FormatException("Invalid transform rotation");
            float x = (float)(rotation.x / length), y = (float)(rotation.y / length), z = (float)(rotation.z / length), w = (float)(rotation.w / length);
            // Each Vector4 is one column: the rotated axis times its scale, with the translation
            // in the fourth column. With identity rotation and scale (2,1,1), column 0 is
            // (2,0,0,0).
            return new Matrix4x4(
                new Vector4((1-2*y*y-2*z*z) * scale.x, (2*x*y+2*w*z) * scale.x, (2*x*z-2*w*y) * scale.x, 0),
                new Vector4((2*x*y-2*w*z) * scale.y, (1-2*x*x-2*z*z) * scale.y, (2*y*z+2*w*x) * scale.y, 0),
                new Vector4((2*x*z+2*w*y) * scale.z, (2*y*z-2*w*x) * scale.z, (1-2*x*x-2*y*y) * scale.z, 0),
                new Vector4(position.x, position.y, position.z, 1));
        }

        public static Matrix4x4 Matrix(ConfigNode node)
        {
            // A missing position defaults to zero and a missing scale defaults to one.
            return Matrix(Configuration.Vector(node, "position", Vector3.zero), Configuration.Rotation(node, "rotation"), Configuration.Vector(node, "scale", Vector3.one));
        }

        /// <summary>
        /// The product applies eyeParent first, then body, then seat, and the offset is added in
        /// the eye's local frame before any of them.
        /// </summary>
        public static Vector3 EyePosition(Matrix4x4 seat, Matrix4x4 body, Matrix4x4 eyeParent, Vector3 eye, Vector3 offset)
        {
            // The stock kerbal/eye pair is authored in the body/head local frame.
            // Transform the point, not the local unit axes: changing eye scale must
            // not invert the authored horizontal/lateral direction through body yaw.
            return (seat * body * eyeParent).MultiplyPoint3x4(eye + offset);
        }

        public static void CaptureSeat(ConfigNode node, Matrix4x4 local)
        {
            // Preserve positive scale, which is all an IVASeat transform can express
            // safely.  The seat's complete local hierarchy matrix must be rigid after
            // that scale is factored out; do not approximate shear or reflection.
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (float.IsNaN(local[r, c]) || float.IsInfinity(local[r, c])) throw new FormatException("Seat hierarchy contains a non-finite transform");
            // Columns of the upper 3x3 part are the scaled local axes; the fourth column holds the
            // translation that is read below.
            Vector3 xAxis = new Vector3(local.m00, local.m10, local.m20);
            Vector3 yAxis = new Vector3(local.m01, local.m11, local.m21);
            Vector3 zAxis = new Vector3(local.m02, local.m12, local.m22);
            // Column lengths are never negative, so a negative source scale turns up as a
            // reflection and is rejected below.
            Vector3 scale = new Vector3(xAxis.magnitude, yAxis.magnitude, zAxis.magnitude);
            if (scale.x < 1e-8f || scale.y < 1e-8f || scale.z < 1e-8f) throw new FormatException("Seat hierarchy has a zero scale; keep the original seat configuration");
            xAxis /= scale.x; yAxis /= scale.y; zAxis /= scale.z;
            // Axes must be pairwise perpendicular within 2e-4 and right-handed. Scale (1,-1,1)
            // flips the y axis, which gives a triple product of -1 and throws.
            if (Math.Abs(Vector3.Dot(xAxis, yAxis)) > 2e-4f || Math.Abs(Vector3.Dot(xAxis, zAxis)) > 2e-4f || Math.Abs(Vector3.Dot(yAxis, zAxis)) > 2e-4f || Vector3.Dot(Vector3.Cross(xAxis,yAxis),zAxis) < 0.999f)
                throw new FormatException("Seat hierarchy contains shear or reflection; keep the original seats rather than flattening their transforms");
            Vector3 position = new Vector3(local.m03, local.m13, local.m23);
            Quaternion rotation = Rotation(xAxis, yAxis, zAxis);
            EditSession.SetVector(node, "position", position);
            EditSession.SetRotation(node, rotation);
            EditSession.SetVector(node, "scale", scale);
        }

        /// <summary>
        /// Turns orthonormal axis columns into a quaternion by branching on the trace or the
        /// largest diagonal term, which keeps the square root away from zero. For identity axes the
        /// trace is 3, so s=4 and the result is (0,0,0,1).
        /// </summary>
        private static Quaternion Rotation(Vector3 x, Vector3 y, Vector3 z)
        {
            float trace = x.x + y.y + z.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, 0.25f * s);
            }
            // Reached when the trace is not positive; x.x being the largest diagonal term picks
            // the x-dominant formula.
            if (x.x > y.y && x.x > z.z)
            {
                float s = (float)Math.Sqrt(1f + x.x - y.y - z.z) * 2f;
                return new Quaternion(0.25f * s, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s);
            }
            if (y.y > z.z)
            {
                float s = (float)Math.Sqrt(1f + y.y - x.x - z.z) * 2f;
                return new Quaternion((y.x + x.y) / s, 0.25f * s, (z.y + y.z) / s, (z.x - x.z) / s);
            }
            float t = (float)Math.Sqrt(1f + z.z - x.x - y.y) * 2f;
            return new Quaternion((z.x + x.z) / t, (z.y + y.z) / t, 0.25f * t, (x.y - y.x) / t);
        }
    }
}
