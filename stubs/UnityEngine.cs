// Stand-in for the Unity engine, which can't be had here: only what the plugin, the example and the tests call.
// Nothing is rendered: a mesh, a material and a texture only keep what is set on them.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Only null tests false here. In Unity, a destroyed object tests false as well.
        /// </summary>
        public static implicit operator bool(Object o) => o != null;
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // Creates the component on this object and runs its Awake, as the engine does.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component { }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object { }

    public class Renderer : Component { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Matrix4x4 { }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public enum MeshTopology { Triangles }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Mesh : Object
    {
        int[] indices = new int[0];

        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }

        /// <summary>
        /// Topology and submesh are ignored, and GetIndices returns the last array for any submesh.
        /// Unity keeps indices per submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => this.indices = indices;

        public int[] GetIndices(int submesh) => indices;

        /// <summary>
        /// This does nothing here, whereas Unity computes the tangents.
        /// </summary>
        public void RecalculateTangents() { }

        /// <summary>
        /// This does nothing here, whereas Unity computes the bounds.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            textures = new Dictionary<string, Texture2D>(source.textures);
            floats = new Dictionary<string, float>(source.floats);
        }

        public void SetTexture(string property, Texture2D texture) => textures[property] = texture;

        public Texture2D GetTexture(string property) => textures.TryGetValue(property, out var t) ? t : null;

        public void SetFloat(string property, float value) => floats[property] = value;

        public float GetFloat(string property) => floats.TryGetValue(property, out var f) ? f : 0f;
    }

    public class Texture2D : Object
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        readonly bool mipChain;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.mipChain = mipChain;
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public bool isReadable { get; private set; } = true;

        public int mipmapCount
        {
            get
            {
                int count = 1;
                if (mipChain) for (int size = Math.Max(width, height); size > 1; size >>= 1) count++;
                return count;
            }
        }

        // Takes the size from the PNG's header, whose IHDR chunk holds the big-endian width and height at
        // bytes 16 and 20; fails on data that is not PNG.
        public bool LoadImage(byte[] data)
        {
            // Unlike Unity, no pixels are decoded and JPG data is refused.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // updateMipmaps is ignored and nothing is uploaded, unlike Unity. Only the readable
            // flag changes.
            if (makeNoLongerReadable) isReadable = false;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
