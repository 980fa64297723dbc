// Stand-in for UnityEngine.Camera of the Unity engine: the view that the scene is drawn from, at
// its transform, with a vertical field of view and a height in pixels.
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The vertical field of view, in degrees.
        /// </summary>
        public float fieldOfView { get; set; } = 60f;

        public int pixelHeight { get; set; } = 1080;

        /// <summary>
        /// The first enabled camera, or null. (The engine also asks for the "MainCamera" tag,
        /// which the stand-in does not have.)
        /// </summary>
        public static Camera main {
            get { return FindObjectsOfType<Camera> ().FirstOrDefault (camera => camera.enabled); }
        }
    }
}
