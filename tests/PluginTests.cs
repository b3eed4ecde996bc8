/*
 * Tests the plugin against content built fresh for each test, since xUnit creates a new instance
 * per test. The field initializer builds the bodies before the constructor runs, and the
 * constructor clears the static load event and captures console output. Load adds the plugins,
 * raises the event and returns everything logged, and the tests check that text and the skins'
 * state afterwards. Dispose restores the console for the next test.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using RubberDucksOverGups;
using UnityEngine;
using Xunit;

public class PluginTests : IDisposable
{
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();
    readonly GameObject[] bodies = Game.BuildContent();

    public PluginTests()
    {
        // Statics persist between tests, so without this, handlers hooked by earlier tests' plugin
        // objects would run again.
        RoR2Application.onLoad = null;
        Console.SetOut(log);
    }

    public void Dispose() => Console.SetOut(console);

    string Load()
    {
        Game.LoadPlugins();
        // There is no ?. here, so a plugin that never hooked the event fails the test.
        RoR2Application.onLoad();
        return log.ToString();
    }

    [Fact]
    public void StartHooksTheLoadEventThatLogsEachBody()
    {
        var output = Load();
        // Each of the three bodies has two skins.
        Assert.All(bodies, body => Assert.Contains($"[Info:RubberDucksOverGups] {body.name}: 2 skin(s) are now rubber ducks", output));
    }

    [Fact]
    public void EverySkinIsBakedAgainAsADuck()
    {
        // The runtime skins from the vanilla bakes, captured before Load, for comparison.
        var vanilla = bodies.SelectMany(Game.Skins).Select(s => s.runtimeSkin).ToArray();
        Load();
        var skins = bodies.SelectMany(Game.Skins).ToArray();
        // The assertion below checks that every duck material holds this same texture instance.
        var emission = skins[0].runtimeSkin.materials.Values.First().GetTexture("_EmTex");
        Assert.Equal("duck_emission", emission.name);
        for (int i = 0; i < skins.Length; i++)
        {
            // Skins come two per body, so for example i = 3 gives 3 / 2 = 1, "geep".
            var tag = new[] { "gup", "geep", "gip" }[i / 2];
            var p = skins[i].skinDefParams;
            var (gup, part) = (p.meshReplacements[0].renderer, p.meshReplacements[1].renderer);
            var baked = skins[i].runtimeSkin;
            Assert.Equal($"duck_{tag}", baked.meshes[gup].name);
            // The duck mesh reuses the vanilla mesh's bind-pose array itself.
            Assert.Same(vanilla[i].meshes[gup].bindposes, baked.meshes[gup].bindposes);
            Assert.Equal("RubberDuckEmpty", baked.meshes[part].name);
            // i / 2 * 2 is the first skin of the same body (i = 5 gives 4), so a body's skins
            // share one empty part mesh.
            Assert.Same(skins[i / 2 * 2].runtimeSkin.meshes[part], baked.meshes[part]);

            var (duck, old) = (baked.materials[gup], vanilla[i].materials[gup]);
            Assert.Equal(($"matRubberDuck_{tag}", $"duck_{tag}", null, 0f),
                (duck.name, duck.GetTexture("_MainTex").name, duck.GetTexture("_NormalTex"), duck.GetFloat("_NormalStrength")));
            Assert.Same(emission, duck.GetTexture("_EmTex"));
            Assert.Equal("texGupNormal", old.GetTexture("_NormalTex").name);
            // The part renderer keeps the vanilla material, the same one gup had before.
            Assert.Same(old, baked.materials[part]);

            // Even the addressed skin ends with empty, invalid keys, holding its params and meshes
            // directly.
            Assert.False(skins[i].skinDefParamsAddress.RuntimeKeyIsValid());
            Assert.All(p.meshReplacements, r => Assert.False(r.meshAddress.RuntimeKeyIsValid()));
            Assert.False(p.rendererInfos[0].defaultMaterialAddress.RuntimeKeyIsValid());
        }
    }

    [Fact]
    public void ASkinHeldOnlyAtAddressesIsLoadedAndTurned()
    {
        // GipBody's second skin, whose params are held only at an address.
        var skin = Game.Skins(bodies[2])[1];
        var registered = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync(skin.skinDefParamsAddress).WaitForCompletion();
        Assert.Null(skin.skinDefParams);
        Load();
        // The loaded params instance is stored back on the skin.
        Assert.Same(registered, skin.skinDefParams);
        Assert.Equal("duck_gip", registered.meshReplacements[0].mesh.name);
    }

    [Fact]
    public void AMissingBodyIsLoggedAndTheOthersStillTurn()
    {
        // The catalog now lacks GupBody, the first body, yet later bodies must still be turned.
        BodyCatalog.SetBodyPrefabs(bodies.Skip(1).ToArray());
        var output = Load();
        Assert.Contains("[Error:RubberDucksOverGups] Couldn't turn GupBody into a rubber duck: System.Exception: body not found", output);
        Assert.Contains("GipBody: 2 skin(s)", output);
    }

    [Fact]
    public void ASkinWithNoParamsIsWarnedOfAndNotCounted()
    {
        // Skins returns the live array, so this change reaches the body, and only one of its two
        // skins is counted.
        Game.Skins(bodies[0])[0].skinDefParams = null;
        var output = Load();
        Assert.Contains("[Warning:RubberDucksOverGups] skinGupBodyDefault has no params", output);
        Assert.Contains("GupBody: 1 skin(s)", output);
    }

    [Fact]
    public void BindPosesThatDontMatchTheBonesFailThatBody()
    {
        // One bind pose against mdlGup's three bones.
        Game.Skins(bodies[1])[0].skinDefParams.meshReplacements[0].mesh.bindposes = new Matrix4x4[1];
        var output = Load();
        Assert.Contains("Couldn't turn GeepBody into a rubber duck: System.IO.InvalidDataException: " +
                        "duck_geep.hkm: gup bind poses (1) don't match mdlGup's 3 bones", output);
        Assert.Contains("GipBody: 2 skin(s)", output);
    }

    [Fact]
    public void ReadTextureTakesThePngSizeClampedTrilinearMipmappedAndUnreadable()
    {
        var t = Assets.ReadTexture("duck_gup.png");
        // The PNG header gives 4×4, and a full mip chain gives 3 levels (4, 2, 1).
        Assert.Equal((4, 4, TextureWrapMode.Clamp, FilterMode.Trilinear, 3, false),
            (t.width, t.height, t.wrapMode, t.filterMode, t.mipmapCount, t.isReadable));
    }

    [Fact]
    public void ReadSkinnedMeshRefusesAWrongTagAndAMissingResource()
    {
        var gup = Game.Skins(bodies[0])[0].skinDefParams.meshReplacements[0];
        var (smr, poses) = ((SkinnedMeshRenderer)gup.renderer, gup.mesh.bindposes);
        // A .png name fails the mesh check, and an absent file is reported as not found.
        Assert.Throws<InvalidDataException>(() => Assets.ReadSkinnedMesh("duck_gup.png", smr, poses));
        Assert.Throws<FileNotFoundException>(() => Assets.ReadSkinnedMesh("duck_none.hkm", smr, poses));
    }
}
