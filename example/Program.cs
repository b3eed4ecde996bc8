// Does the host's part, since the game and its mod loader can't be had here: builds the game's content, loads the
// plugin as the mod loader does, raises the game's load event and prints what each baked skin now shows.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

// BuildContent has to run first. It registers the bodies in BodyCatalog and bakes every skin. The
// load event is raised only after LoadPlugins, so a handler hooked during a plugin's Awake is
// already attached; with no handler, the ?. skips the call.
var bodies = Game.BuildContent();
Game.LoadPlugins();
RoR2Application.onLoad?.Invoke();
// Each skin prints what its latest bake holds. Bake keeps an existing runtime skin, so any new
// mesh or material shown here must come from the load event's work.
foreach (var body in bodies)
    foreach (var skin in Game.Skins(body))
    {
        Console.WriteLine($"{skin.name}:");
        // Renderer names come from their GameObjects, because Component.name forwards to
        // gameObject.name. Each skin therefore lists "mdlGup" and "mdlGupSpikes".
        foreach (var (renderer, mesh) in skin.runtimeSkin.meshes)
            Console.WriteLine($"  {renderer.name}: mesh {mesh.name}, {mesh.vertices.Length} vertices");
        // A texture property that was never set gives null. Albedo and emission then print empty,
        // and normal prints "none".
        foreach (var (renderer, mat) in skin.runtimeSkin.materials)
            Console.WriteLine($"  {renderer.name}: material {mat.name}, albedo {mat.GetTexture("_MainTex")?.name}, " +
                              $"emission {mat.GetTexture("_EmTex")?.name}, normal {mat.GetTexture("_NormalTex")?.name ?? "none"}");
    }

public static class Game
{
    public static GameObject[] BuildContent()
    {
        // Three bodies with two skins each, so six skins in all. Each call to Body makes its own
        // renderers and bones.
        var bodies = new[] { "GupBody", "GeepBody", "GipBody" }.Select(Body).ToArray();
        // The catalog is keyed by GameObject name and replaced on each call, so building content
        // again drops the earlier bodies.
        BodyCatalog.SetBodyPrefabs(bodies);
        return bodies;
    }

    /// <summary>
    /// The body's own skins array is returned. Changes made through it, as the tests make, show up
    /// on the body.
    /// </summary>
    public static SkinDef[] Skins(GameObject body) =>
        body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;

    // As the mod loader does: each class with [BepInPlugin] is added to a new GameObject, so its Awake runs.
    public static void LoadPlugins()
    {
        // Only the plugin's assembly is scanned. Each call adds a fresh plugin object, so calling
        // twice hooks any handler twice.
        foreach (var type in typeof(RubberDucksOverGups.RubberDucksOverGupsPlugin).Assembly.GetTypes())
            if (type.GetCustomAttribute<BepInPlugin>() != null) new GameObject(type.Name).AddComponent(type);
    }

    static GameObject Body(string name)
    {
        var gup = new GameObject("mdlGup").AddComponent<SkinnedMeshRenderer>();
        gup.bones = Enumerable.Range(0, 3).Select(i => new GameObject($"bone{i}").transform).ToArray();
        var part = new GameObject("mdlGupSpikes").AddComponent<SkinnedMeshRenderer>();
        var model = new GameObject("mdl" + name);
        // Both skins share the same two renderers. The first holds its assets directly; the second
        // holds them only at addresses.
        var skins = model.AddComponent<ModelSkinController>().skins = new[] { Skin(name, gup, part, false), Skin(name, gup, part, true) };
        // The game bakes each skin before its load event.
        foreach (var skin in skins) skin.Bake();
        var body = new GameObject(name);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        return body;
    }

    // One skin holds its params, meshes and material directly; the other only at addresses.
    static SkinDef Skin(string body, SkinnedMeshRenderer gup, SkinnedMeshRenderer part, bool byAddress)
    {
        // For example "skinGipBodyAddressed", which is also the prefix of that skin's addresses,
        // such as "skinGipBodyAddressed/mat".
        var key = $"skin{body}{(byAddress ? "Addressed" : "Default")}";
        var vanilla = new Material { name = "matGup" };
        vanilla.SetTexture("_MainTex", Blank("texGupDiffuse"));
        vanilla.SetTexture("_NormalTex", Blank("texGupNormal"));
        vanilla.SetTexture("_EmTex", Blank("texGupEmission"));
        vanilla.SetFloat("_NormalStrength", 1f);
        // One material serves as the default for both renderers.
        var (mat, matAddress) = Hold(key + "/mat", vanilla, byAddress);
        var (gupMesh, gupAddress) = Hold(key + "/gup", new Mesh
        {
            name = "mdlGupMesh", vertices = new Vector3[8], bindposes = new Matrix4x4[gup.bones.Length],
        }, byAddress);
        var (partMesh, partAddress) = Hold(key + "/part", new Mesh { name = "mdlGupSpikesMesh", vertices = new Vector3[4] }, byAddress);
        var (p, pAddress) = Hold(key + "/params", new SkinDefParams
        {
            meshReplacements = new[]
            {
                new SkinDefParams.MeshReplacement { renderer = gup, mesh = gupMesh, meshAddress = gupAddress },
                new SkinDefParams.MeshReplacement { renderer = part, mesh = partMesh, meshAddress = partAddress },
            },
            rendererInfos = new[]
            {
                new SkinDefParams.RendererInfo { renderer = gup, defaultMaterial = mat, defaultMaterialAddress = matAddress },
                new SkinDefParams.RendererInfo { renderer = part, defaultMaterial = mat, defaultMaterialAddress = matAddress },
            },
        }, byAddress);
        // For an addressed skin, p is null and only pAddress carries the params.
        return new SkinDef { name = key, skinDefParams = p, skinDefParamsAddress = pAddress };
    }

    /// <summary>
    /// A directly held asset comes with an empty reference, whose RuntimeKeyIsValid is false. An
    /// addressed one is registered under the key and returned as null with that key.
    /// </summary>
    static (T, AssetReferenceT<T>) Hold<T>(string key, T asset, bool byAddress) where T : UnityEngine.Object
    {
        if (!byAddress) return (asset, new AssetReferenceT<T>(""));
        Addressables.Register(key, asset);
        return (null, new AssetReferenceT<T>(key));
    }

    /// <summary>
    /// A 2×2 texture with no mip chain; only its name shows in the printout.
    /// </summary>
    static Texture2D Blank(string name) => new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false) { name = name };
}
