using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using BONECAP.Capture;
using UnityEngine;

namespace BONECAP.Export
{
    /// <summary>Writes a clip as the mod's own file (JSON) or as BVH for Blender's importer.</summary>
    internal static class ClipWriter
    {
        private const int Stride = CaptureSession.Stride;

        public static void WriteBoneCap(MotionClip clip, string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(clip, new JsonSerializerOptions { IncludeFields = true }));
        }

        /// <summary>
        /// Bones in index order, parents first. A bone's OFFSET is its rest position less its
        /// parent's; its rotation channels hold its change from rest in its parent's frame,
        /// M = Qp * Rp^-1 * Ri * Qi^-1 (R sampled, Q rest), as Z, X, Y angles in degrees.
        /// </summary>
        public static void WriteBvh(MotionClip clip, string path)
        {
            int n = clip.names.Length;
            StringBuilder bvh = new StringBuilder("HIERARCHY\n");
            List<int> order = new List<int>();
            for (int i = 0; i < n; i++)
            {
                if (clip.parents[i] < 0) WriteJoint(clip, i, "", bvh, order);
            }
            bvh.Append($"MOTION\nFrames: {clip.frameCount}\nFrame Time: {Num(1f / clip.frameRate)}\n");
            List<string> channels = new List<string>();
            for (int f = 0; f < clip.frameCount; f++)
            {
                channels.Clear();
                foreach (int i in order)
                {
                    int at = (f * n + i) * Stride;
                    int parent = clip.parents[i];
                    Quaternion m = Rotation(clip.frames, at) * Quaternion.Inverse(Rotation(clip.rest, i * Stride));
                    if (parent >= 0)
                    {
                        m = Rotation(clip.rest, parent * Stride) * Quaternion.Inverse(Rotation(clip.frames, (f * n + parent) * Stride)) * m;
                    }
                    else
                    {
                        Vector3 p = Position(clip.frames, at) - Position(clip.rest, i * Stride);
                        channels.Add($"{Num(p.x)} {Num(p.y)} {Num(p.z)}");
                    }
                    channels.Add(ZxyDegrees(m));
                }
                bvh.Append(string.Join(" ", channels)).Append('\n');
            }
            File.WriteAllText(path, bvh.ToString());
        }

        private static void WriteJoint(MotionClip clip, int i, string tab, StringBuilder bvh, List<int> order)
        {
            int parent = clip.parents[i];
            Vector3 offset = Position(clip.rest, i * Stride);
            if (parent >= 0) offset = offset - Position(clip.rest, parent * Stride);
            string offsetLine = $"OFFSET {Num(offset.x)} {Num(offset.y)} {Num(offset.z)}\n";
            bvh.Append($"{tab}{(parent < 0 ? "ROOT" : "JOINT")} {clip.names[i]}\n{tab}{{\n{tab}\t{offsetLine}");
            bvh.Append(tab).Append(parent < 0
                ? "\tCHANNELS 6 Xposition Yposition Zposition Zrotation Xrotation Yrotation\n"
                : "\tCHANNELS 3 Zrotation Xrotation Yrotation\n");
            order.Add(i);
            bool leaf = true;
            for (int child = i + 1; child < clip.names.Length; child++)
            {
                if (clip.parents[child] != i) continue;
                leaf = false;
                WriteJoint(clip, child, tab + "\t", bvh, order);
            }
            // A leaf's end continues it by its own offset.
            if (leaf) bvh.Append($"{tab}\tEnd Site\n{tab}\t{{\n{tab}\t\t{offsetLine}{tab}\t}}\n");
            bvh.Append(tab).Append("}\n");
        }

        // Unity is left-handed and BVH right-handed: X is mirrored.
        private static Vector3 Position(IList<float> values, int at) =>
            new Vector3(-values[at], values[at + 1], values[at + 2]);

        private static Quaternion Rotation(IList<float> values, int at) =>
            new Quaternion(values[at + 3], -values[at + 4], -values[at + 5], values[at + 6]);

        /// <summary>Angles z, x, y with M = Rz * Rx * Ry on column vectors, written "z x y".</summary>
        private static string ZxyDegrees(Quaternion q)
        {
            float m01 = 2f * (q.x * q.y - q.z * q.w), m11 = 1f - 2f * (q.x * q.x + q.z * q.z);
            float m20 = 2f * (q.x * q.z - q.y * q.w), m22 = 1f - 2f * (q.x * q.x + q.y * q.y);
            float m21 = Math.Clamp(2f * (q.y * q.z + q.x * q.w), -1f, 1f);
            float x = MathF.Asin(m21), y = MathF.Atan2(-m20, m22), z = MathF.Atan2(-m01, m11);
            if (MathF.Abs(m21) > 0.9999f)
            {
                // Gimbal lock: Z and Y turn about one axis, so Y is taken as 0.
                y = 0f;
                z = MathF.Atan2(2f * (q.x * q.y + q.z * q.w), 1f - 2f * (q.y * q.y + q.z * q.z));
            }
            const float toDegrees = 180f / MathF.PI;
            return $"{Num(z * toDegrees)} {Num(x * toDegrees)} {Num(y * toDegrees)}";
        }

        private static string Num(float value) => value.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
