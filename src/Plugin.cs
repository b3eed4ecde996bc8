/*
 * On game load, swaps the model of three creature bodies for rubber ducks built from resources
 * embedded in the assembly. Awake registers a load callback that runs Duckify once per body.
 * Duckify resolves each skin's params, either inline or loaded synchronously through Addressables.
 * It gives the mdlGup renderer a duck mesh and a duck material, gives every other skinned
 * replacement an empty mesh, and then rebakes the skin. Assets parses a binary mesh format tagged
 * HKM1 and PNG textures, and all bodies share one emission texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RubberDucksOverGups
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class RubberDucksOverGupsPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.tellato.rubberducksovergups";
        public const string PluginName = "RubberDucksOverGups";
        public const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;

        /// <summary>
        /// Each tag picks the embedded files duck_{tag}.png and duck_{tag}.hkm and the material
        /// name matRubberDuck_{tag}.
        /// </summary>
        static readonly (string body, string tag)[] Ducks =
        {
            ("GupBody", "gup"),
            ("GeepBody", "geep"),
            ("GipBody", "gip"),
        };

        /// <summary>
        /// Null if SkinDef has no such field; Rebake checks it before use.
        /// </summary>
        static readonly FieldInfo runtimeSkinField =
            typeof(SkinDef).GetField("_runtimeSkin",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        void Awake()
        {
            Log = Logger;
            // The work waits for the game load callback so that FindBodyPrefab can resolve the
            // bodies.
            RoR2Application.onLoad += () =>
            {
                Texture2D emission = null;
                foreach (var (body, tag) in Ducks)
                {
                    try
                    {
                        // The emission texture is read once and reused for all bodies; if the read
                        // throws, it stays null and the next body tries again.
                        if (!emission) emission = Assets.ReadTexture("duck_emission.png");
                        Duckify(body, tag, emission);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError($"Couldn't turn {body} into a rubber duck: {e}");
                    }
                }
            };
        }

        /// <summary>
        /// A missing ModelLocator or ModelSkinController raises a NullReferenceException, which the
        /// try/catch in Awake logs for this body only.
        /// </summary>
        static void Duckify(string bodyName, string tag, Texture2D emission)
        {
            var prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) throw new Exception("body not found");

            var skins = prefab.GetComponent<ModelLocator>().modelTransform
                              .GetComponent<ModelSkinController>().skins;
            int duckified = 0;

            var duck = Assets.ReadTexture($"duck_{tag}.png");
            var empty = new Mesh { name = "RubberDuckEmpty" };

            for (int s = 0; s < skins.Length; s++)
            {
                var skin = skins[s];
                var p = skin.skinDefParams ? skin.skinDefParams
                                           : Load(skin.skinDefParamsAddress);
                if (!p)
                {
                    Log.LogWarning($"{skin.name} has no params");
                    continue;
                }
                // The params are kept inline and the address is blanked, the same as for each mesh
                // and material below.
                skin.skinDefParams = p;
                skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>("");

                for (int i = 0; i < p.meshReplacements.Length; i++)
                {
                    var r = p.meshReplacements[i];
                    // Replacements on renderers that are not SkinnedMeshRenderers are left as they
                    // are.
                    if (r.renderer is not SkinnedMeshRenderer smr) continue;
                    if (smr.name == "mdlGup")
                    {
                        // The original mesh is needed only for its bind poses, which the duck mesh
                        // reuses. ReadSkinnedMesh throws if they are missing or don't match the
                        // renderer's bone count.
                        var vanilla = r.mesh ? r.mesh
                                             : Load(r.meshAddress);
                        r.mesh = Assets.ReadSkinnedMesh(
                            $"duck_{tag}.hkm", smr,
                            vanilla ? vanilla.bindposes : null);
                    }
                    else
                    {
                        r.mesh = empty;
                    }
                    r.meshAddress = new AssetReferenceT<Mesh>("");
                    // The element is written back so the change holds even when r is a copied
                    // struct.
                    p.meshReplacements[i] = r;
                }

                for (int i = 0; i < p.rendererInfos.Length; i++)
                {
                    var info = p.rendererInfos[i];
                    // Only the mdlGup renderer gets the duck material; the others keep theirs but
                    // draw the empty mesh.
                    if (!info.renderer || info.renderer.name != "mdlGup") continue;
                    var vanilla = info.defaultMaterial ? info.defaultMaterial
                                                       : Load(info.defaultMaterialAddress);
                    info.defaultMaterial = DuckMaterial(vanilla, duck, emission, $"matRubberDuck_{tag}");
                    info.defaultMaterialAddress = new AssetReferenceT<Material>("");
                    p.rendererInfos[i] = info;
                }
                Rebake(skin);
                duckified++;
            }
            Log.LogInfo($"{bodyName}: {duckified} skin(s) are now rubber ducks");
        }

        /// <summary>
        /// Copying the gup material keeps its shader and other settings, then swaps the albedo,
        /// switches off normal mapping and sets the emission map.
        /// </summary>
        static Material DuckMaterial(Material gupMat, Texture2D albedo, Texture2D emission, string name)
        {
            var mat = new Material(gupMat) { name = name };
            mat.SetTexture("_MainTex", albedo);
            mat.SetTexture("_NormalTex", null);
            mat.SetFloat("_NormalStrength", 0f);
            mat.SetTexture("_EmTex", emission);
            return mat;
        }

        static void Rebake(SkinDef skin)
        {
            // Throwing here aborts only the current body, because Awake catches per body.
            if (runtimeSkinField == null)
                throw new MissingFieldException("SkinDef._runtimeSkin");
            // Clears the result held in _runtimeSkin before Bake runs again on the edited params.
            runtimeSkinField.SetValue(skin, null);
            skin.Bake();
        }

        static T Load<T>(AssetReferenceT<T> r) where T : UnityEngine.Object
        {
            // The blanked addresses written above have invalid keys, so they yield null here
            // instead of loading. Valid keys block until the asset is loaded.
            if (r == null || !r.RuntimeKeyIsValid()) return null;
            return Addressables.LoadAssetAsync<T>(r).WaitForCompletion();
        }
    }

    internal static class Assets
    {
        static Stream Open(string name)
        {
            var stream = typeof(Assets).Assembly.GetManifestResourceStream(name);
            if (stream == null) throw new FileNotFoundException("Embedded resource missing: " + name);
            return stream;
        }

        public static Mesh ReadSkinnedMesh(string name, SkinnedMeshRenderer target, Matrix4x4[] bindposes)
        {
            var bones = target.bones;
            // The bind poses are indexed by the target's bone slots, so the two lengths must be
            // equal.
            if (bindposes == null || bindposes.Length != bones.Length)
                throw new InvalidDataException($"{name}: gup bind poses ({bindposes?.Length}) " +
                                               $"don't match {target.name}'s {bones.Length} bones");

            using var r = new BinaryReader(Open(name));
            if (new string(r.ReadChars(4)) != "HKM1")
                throw new InvalidDataException(name);

            // The header holds a bone count, then that many names, each an Int32 byte length
            // followed by UTF-8 bytes.
            int boneCount = r.ReadInt32();
            var boneNames = new string[boneCount];
            for (int i = 0; i < boneCount; i++)
                boneNames[i] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));

            // Maps each bone name to its first slot in target.bones, skipping null bones.
            var byName = new Dictionary<string, int>();
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] && !byName.ContainsKey(bones[i].name)) byName[bones[i].name] = i;
            // Any file bone the renderer lacks fails the whole mesh.
            var boneMap = boneNames.Select(b =>
            {
                if (!byName.TryGetValue(b, out int i))
                    throw new Exception($"{name}: bone {b} not on {target.name}");
                return i;
            }).ToArray();

            // The body holds vc positions, vc normals and vc UVs, then vc×4 bone indices, vc×4
            // weights, an index count and the triangle indices.
            int vc = r.ReadInt32();
            var verts = new Vector3[vc];
            var norms = new Vector3[vc];
            var uvs = new Vector2[vc];
            for (int i = 0; i < vc; i++) verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < vc; i++) norms[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < vc; i++) uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());

            var rawIdx = new int[vc * 4];
            // File bone indices are translated to renderer slots. For example, if the file lists
            // ["a","b"] and b sits at slot 5 on the renderer, raw index 1 becomes 5. An index
            // beyond boneCount throws.
            for (int i = 0; i < rawIdx.Length; i++) rawIdx[i] = boneMap[r.ReadInt32()];
            var weights = new BoneWeight[vc];
            for (int i = 0; i < vc; i++)
            {
                float w0 = r.ReadSingle(), w1 = r.ReadSingle(), w2 = r.ReadSingle(), w3 = r.ReadSingle();
                weights[i] = new BoneWeight
                {
                    boneIndex0 = rawIdx[i * 4], boneIndex1 = rawIdx[i * 4 + 1],
                    boneIndex2 = rawIdx[i * 4 + 2], boneIndex3 = rawIdx[i * 4 + 3],
                    weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3,
                };
            }

            int ic = r.ReadInt32();
            var indices = new int[ic];
            for (int i = 0; i < ic; i++) indices[i] = r.ReadInt32();

            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(name) };
            // 16-bit indices can address at most 65535 vertices, so larger meshes need 32-bit
            // indices.
            if (vc > ushort.MaxValue) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = uvs;
            // All triangles go into submesh 0, so the index count must be a multiple of 3.
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            mesh.boneWeights = weights;
            mesh.bindposes = bindposes;
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Texture2D ReadTexture(string name)
        {
            using var s = Open(name);
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG's own size.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
            {
                name = Path.GetFileNameWithoutExtension(name),
            };
            t.LoadImage(ms.ToArray());
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            // Mipmaps are rebuilt and the CPU-side copy is released, so the texture cannot be read
            // or edited afterwards.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }
    }
}
