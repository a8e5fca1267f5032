/*
 * Tests the disk's bounding sphere against the camera's four side frustum planes, taken from the
 * projection matrix, so fully off-screen disks skip command recording. The near and far planes are
 * not tested.
 */
using System;
using UnityEngine;

namespace GalacticDisk
{
    // Cheap CPU frustum cull of the disk's bounding sphere before any commands are recorded.
    internal static class DiskVisibility
    {
        internal static bool IsVisible(Camera camera, Transform root, Vector3 extents, float scale)
        {
            Vector3 p = root.position, c = camera.transform.position;
            double tx = p.x - c.x, ty = p.y - c.y, tz = p.z - c.z;
            Vector3 right, up, forward; DiskCamera.Axes(camera, out right, out up, out forward);
            double ex = tx * right.x + ty * right.y + tz * right.z;
            double ey = tx * up.x + ty * up.y + tz * up.z;
            double z = tx * forward.x + ty * forward.y + tz * forward.z;
            // The bounding sphere covers the local extents however the disk rotates.
            double radius = Math.Sqrt((double)extents.x * extents.x + (double)extents.y * extents.y + (double)extents.z * extents.z) * scale;
            // ex, ey and z are tested as view-space coordinates. Points in front of the camera
            // have negative z there, so a z above the radius puts the whole sphere behind the
            // camera.
            if (z > radius) return false;
            Matrix4x4 p4 = camera.projectionMatrix;
            return Inside(p4.m30 + p4.m00, p4.m31 + p4.m01, p4.m32 + p4.m02, p4.m33 + p4.m03, ex, ey, z, radius)
                && Inside(p4.m30 - p4.m00, p4.m31 - p4.m01, p4.m32 - p4.m02, p4.m33 - p4.m03, ex, ey, z, radius)
                && Inside(p4.m30 + p4.m10, p4.m31 + p4.m11, p4.m32 + p4.m12, p4.m33 + p4.m13, ex, ey, z, radius)
                && Inside(p4.m30 - p4.m10, p4.m31 - p4.m11, p4.m32 - p4.m12, p4.m33 - p4.m13, ex, ey, z, radius);
        }
        static bool Inside(double a, double b, double c, double d, double x, double y, double z, double radius)
        {
            // The plane value divided by the length of the plane's normal is the signed distance,
            // and it must not fall below -radius.
            return a * x + b * y + c * z + d >= -radius * Math.Sqrt(a * a + b * b + c * c);
        }
    }
}
