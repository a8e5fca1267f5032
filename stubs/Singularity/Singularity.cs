// Stand-in for the Singularity plug-in (black holes with lensing accretion disks): its instance,
// its loaded objects with their accretion-disk materials, and its scene camera.
using System.Collections.Generic;
using UnityEngine;

namespace Singularity
{
    public class Singularity : MonoBehaviour
    {
        public static Singularity Instance { get; private set; }
        public List<SingularityObject> loadedObjects = new List<SingularityObject>();
        Camera sceneCamera;

        void Awake()
        {
            Instance = this;
            sceneCamera = new GameObject("Singularity scene camera").AddComponent<Camera>();
            sceneCamera.clearFlags = CameraClearFlags.Skybox;
            sceneCamera.transform.SetParent(transform, false);
        }

        void OnDestroy() { if (Instance == this) Instance = null; }
    }

    /// <summary>One black hole, with its own material on the plug-in's accretion-disk shader.</summary>
    public class SingularityObject
    {
        public float gravity;
        public Material singularityMaterial;

        public SingularityObject(float gravity)
        {
            this.gravity = gravity;
            singularityMaterial = new Material(Shader.Find("Singularity/BlackHoleAccretionDisk"));
            singularityMaterial.SetFloat("gravity", gravity);
        }
    }
}
