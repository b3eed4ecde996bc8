// Stand-in for the game's own types, which can't be had here: only what the plugin, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static class RoR2Application
    {
        // Raised once by the game when its content is loaded.
        public static Action onLoad;
    }

    public static class BodyCatalog
    {
        static Dictionary<string, GameObject> bodies = new Dictionary<string, GameObject>();

        // The game's content replaces the registered bodies.
        public static void SetBodyPrefabs(GameObject[] prefabs) => bodies = prefabs.ToDictionary(b => b.name);

        public static GameObject FindBodyPrefab(string name) => bodies.TryGetValue(name, out var body) ? body : null;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class SkinDefParams : ScriptableObject
    {
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
            public AssetReferenceT<Mesh> meshAddress;
        }

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
        }

        public MeshReplacement[] meshReplacements;
        public RendererInfo[] rendererInfos;
    }

    // What a baked skin shows: the mesh and the material of each renderer.
    public class RuntimeSkin
    {
        public readonly Dictionary<Renderer, Mesh> meshes = new Dictionary<Renderer, Mesh>();
        public readonly Dictionary<Renderer, Material> materials = new Dictionary<Renderer, Material>();
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        RuntimeSkin _runtimeSkin;

        public RuntimeSkin runtimeSkin => _runtimeSkin;

        // Builds the runtime skin from the params as they are now, loading what is held only at an address.
        // A skin that is already baked stays as it is.
        public void Bake()
        {
            if (_runtimeSkin != null) return;
            var p = Held(skinDefParams, skinDefParamsAddress);
            var skin = new RuntimeSkin();
            foreach (var r in p.meshReplacements) skin.meshes[r.renderer] = Held(r.mesh, r.meshAddress);
            foreach (var info in p.rendererInfos)
                skin.materials[info.renderer] = Held(info.defaultMaterial, info.defaultMaterialAddress);
            _runtimeSkin = skin;
        }

        static T Held<T>(T asset, AssetReferenceT<T> address) where T : UnityEngine.Object =>
            asset ? asset : Addressables.LoadAssetAsync(address).WaitForCompletion();
    }
}
