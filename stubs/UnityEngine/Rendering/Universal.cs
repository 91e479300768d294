// Stand-in for the render pipeline's types the game names (post-processing volume, camera data): they hold values.
using System;

namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject { }

    /// <summary>
    /// Derives from Behaviour here, while the render pipeline's Volume and
    /// UniversalAdditionalCameraData derive from MonoBehaviour.
    /// </summary>
    public class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        VolumeProfile m_Profile;
        public VolumeProfile profile { get => m_Profile ??= sharedProfile != null ? Instantiate(sharedProfile) : ScriptableObject.CreateInstance<VolumeProfile>(); set => m_Profile = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }

    public class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing;
        public AntialiasingMode antialiasing;
        public AntialiasingQuality antialiasingQuality = AntialiasingQuality.High;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
