// Stand-in for UnityEngine.GameObject of the Unity engine: a named object in the scene that holds
// components, always including its Transform. Destroying it destroys its components and the game
// objects parented to it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component> ();

        public GameObject (string name)
        {
            this.name = name;
            transform = AddComponent<Transform> ();
        }

        public Transform transform { get; private set; }

        public int layer { get; set; }

        public T AddComponent<T> () where T : Component
        {
            return (T)AddComponent (typeof(T));
        }

        public Component AddComponent (Type componentType)
        {
            var component = (Component)Activator.CreateInstance (componentType, true);
            component.gameObject = this;
            component.name = name;
            components.Add (component);
            component.Added ();
            return component;
        }

        /// <summary>
        /// The first component of type T, or null.
        /// </summary>
        public T GetComponent<T> () where T : Component
        {
            return components.OfType<T> ().FirstOrDefault ();
        }

        /// <summary>
        /// A game object with a mesh of the primitive and a renderer for it. The sphere has
        /// diameter 1 and is centred on the object.
        /// </summary>
        public static GameObject CreatePrimitive (PrimitiveType type)
        {
            var primitive = new GameObject (type.ToString ());
            primitive.AddComponent<MeshFilter> ().sharedMesh = Mesh.UnitSphere ();
            primitive.AddComponent<MeshRenderer> ().sharedMaterial = new Material (Shader.Find ("Standard"));
            return primitive;
        }

        internal void RemoveComponent (Component component)
        {
            components.Remove (component);
        }

        internal override void DestroyNow ()
        {
            foreach (var child in transform.children.ToList ())
                Destroy (child.gameObject);
            foreach (var component in components.ToList ())
                component.DestroyNow ();
            base.DestroyNow ();
        }
    }
}
