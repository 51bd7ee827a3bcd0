using System.Collections.Generic;

namespace BONECAP.Export
{
    /// <summary>A capture as saved: the bones, their rest, and the samples of every frame.</summary>
    internal sealed class MotionClip
    {
        public string avatarName;
        public string barcode;
        /// <summary>"PlayerMarker" or "Avatar": what the samples are relative to.</summary>
        public string originMode;
        public float frameRate;
        public float scale;
        public bool fingerPhysics;
        public int hipsIndex;
        public string[] names;
        public string[] human;
        public int[] parents;
        public bool[] bindPose;
        /// <summary>Per bone, CaptureSession.Stride floats: position xyz, rotation xyzw.</summary>
        public float[] rest;
        /// <summary>Per frame, per bone, CaptureSession.Stride floats as in rest.</summary>
        public List<float> frames;
        public int frameCount;
    }
}
