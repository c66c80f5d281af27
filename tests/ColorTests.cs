/*
 * Checks the pickup-model and icon recoloring for the hex items, and how it reacts to config
 * changes. Each test drives the plugin through the shared `Host`, `Log`, `With` and `Setting`
 * helpers from `PluginTest`. Tests check shared material properties, icon pixels and exported PNG
 * files, and which catalog entries hold the sprites. File-based reloads are driven by `StepUntil`,
 * which pumps the plugin's `Update` until a condition holds. `LookingGlass` stat definitions for
 * the reworked items are checked here as well.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using UnityEngine;
using Xunit;
using Items = RoR2.DLC4Content.Items;

public class ColorTests : PluginTest
{
    /// <summary>
    /// The stone color the tests expect on the Hex of Rain model and icon, compared against both
    /// material colors and `Color32` pixels.
    /// </summary>
    private static readonly Color RainStone = new Color(0x20 / 255f, 0x40 / 255f, 0xE0 / 255f);

    [Fact]
    public void PickupModelsShowSharedRecoloredMaterials()
    {
        Material[] rain = null;
        // Both `ShowPickup` calls happen while material logging is on, so the log can be checked
        // for how often the renderer line was written.
        With("Hex Colors", "Log Materials", true, () =>
        {
            rain = Host.ShowPickup(Items.IncreasedDifficulty).sharedMaterials;
            // A second display of the same pickup must return equal `sharedMaterials`, so the
            // recolored materials are reused rather than built again for each model.
            Assert.Equal(rain, Host.ShowPickup(Items.IncreasedDifficulty).sharedMaterials);
        });
        Assert.Equal("matHexStone (Hex of Rain)", rain[0].name);
        Assert.Equal(RainStone, rain[0].GetColor("_Color"));
        // Emission is the stone color times 4.5, using the stone material's own main texture as
        // the emission map at power 1.
        Assert.Equal(RainStone * 4.5f, rain[0].GetColor("_EmColor"));
        Assert.Same(Host.StoneMaterial.GetTexture("_MainTex"), rain[0].GetTexture("_EmTex"));
        Assert.Equal(1f, rain[0].GetFloat("_EmPower"));
        // Index 1 is the rune material; with the default Auto rune color on Hex of Rain it becomes
        // 0.45 grey with a white × 1.5 glow.
        Assert.Equal(new Color(0.45f, 0.45f, 0.45f), rain[1].GetColor("_Color"));
        Assert.Equal(Color.white * 1.5f, rain[1].GetColor("_EmColor"));
        Material[] ossification = Host.ShowPickup(Items.BarrierEnemiesOnKill).sharedMaterials;
        // Ossification's runes get a black emission instead, which
        // `RuneColorAutoFollowsStoneLuminanceUnlessSet` ties to its lighter stone.
        Assert.Equal(Color.black, ossification[1].GetColor("_EmColor"));
        // The base stone material keeps its 0.5 grey, so the recolor works on per-item copies and
        // leaves the shared source untouched.
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f), Host.StoneMaterial.GetColor("_Color"));
        string log = Log.ToString();
        // Splitting on the text yields 2 pieces only when it occurs exactly once, so the second
        // `ShowPickup` must not log the renderers again.
        Assert.Equal(2, log.Split("[Hex Colors] Hex of Rain: 1 renderer(s)").Length);
        Assert.Contains("material 'matHexRune', shader 'Hopoo Games/Deferred/Standard'", log);
        // The logged value is the unmodified material's `_EmPower`, not the 1 set on the recolored
        // copy.
        Assert.Contains("_EmPower = 0", log);
    }

    [Fact]
    public void IconsAreRecoloredByPixelClass()
    {
        ItemDef rain = Items.IncreasedDifficulty;
        // Pixels are read row by row from a 32-pixel-wide texture, so index `row * 32 + column`
        // addresses them below.
        Color32[] pixels = rain.pickupIconSprite.texture.GetPixels32();
        Assert.Equal("texIncreasedDifficulty (Hex of Rain)", rain.pickupIconSprite.name);
        // The addressable reference is made invalid so that the recolored sprite assigned directly
        // is the one in use.
        Assert.False(rain.pickupIconSpriteReference.RuntimeKeyIsValid());
        PickupDef pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(rain.itemIndex));
        // The pickup catalog entry must hold the very same sprite and texture objects, not copies
        // made before the recolor.
        Assert.Same(rain.pickupIconSprite, pickup.iconSprite);
        Assert.Same(rain.pickupIconSprite.texture, pickup.iconTexture);
        // The first registered buff is the Ossification debuff, and it shows the recolored item
        // icon.
        Assert.Same(Items.BarrierEnemiesOnKill.pickupIconSprite, BuffCatalog.buffDefs[0].iconSprite);
        // Transparent ground, stone, the rune cross in the middle and the rune rim at the edge. The
        // cross's right tip lies 6 pixels from transparency, the pixel beside it 7.
        Assert.Equal(new Color32(255, 255, 255, 0), pixels[0]);
        Assert.Equal((Color32)RainStone, pixels[8 * 32 + 16]);
        Color rune = Color.Lerp(Color.white * 0.75f, Color.white, 220f / 255f);
        rune.a = 1f;
        Assert.Equal((Color32)rune, pixels[16 * 32 + 21]);
        // Rim pixels are the stone color blended 35% toward white; the pixel one past the cross
        // tip at column 22 gets this rim color.
        Assert.Equal((Color32)Color.Lerp(RainStone, Color.white, 0.35f), pixels[4 * 32 + 16]);
        Assert.Equal(pixels[4 * 32 + 16], pixels[16 * 32 + 22]);
        foreach (string file in new[] { "Hex of Rain original.png", "Hex of Rain recolored.png" })
        {
            byte[] png = File.ReadAllBytes(Path.Combine(ConfigPath, "HexTweaksIcons", file));
            // A PNG starts with 0x89 'P' 'N' 'G'; bytes 19 and 23 are the low bytes of the
            // big-endian width and height, so both exported icons are 32 × 32.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            Assert.Equal(32, png[19]);
            Assert.Equal(32, png[23]);
        }
    }

    [Fact]
    public void RuneColorAutoFollowsStoneLuminanceUnlessSet()
    {
        // The rune material is fetched once and re-read inside each `With`, so every config change
        // must update this same material in place.
        Material runes = Host.ShowPickup(Items.Blindness).sharedMaterials[1];
        // Auto rune color flips between 0.46 and 0.44 stone grey: lighter stone gets black runes,
        // darker stone gets 0.45 grey runes.
        With("Hex of Blindness", "Stone Color", new Color(0.46f, 0.46f, 0.46f), () => Assert.Equal(Color.black, runes.GetColor("_Color")));
        With("Hex of Blindness", "Stone Color", new Color(0.44f, 0.44f, 0.44f), () => Assert.Equal(new Color(0.45f, 0.45f, 0.45f), runes.GetColor("_Color")));
        // An explicit rune color overrides the Auto choice even on the light stone that would give
        // black anyway.
        With("Hex of Blindness", "Rune Color", HexTweaks.HexTweaksPlugin.RuneColor.Black, () => Assert.Equal(Color.black, runes.GetColor("_Color")));
        With("Hex of Ossification", "Rune Color", HexTweaks.HexTweaksPlugin.RuneColor.White,
            () => Assert.Equal(Color.white * 1.5f, Host.ShowPickup(Items.BarrierEnemiesOnKill).sharedMaterials[1].GetColor("_EmColor")));
    }

    [Fact]
    public void ConfigChangesReapplyColorsAndIcons()
    {
        // Held across setting changes to prove that enabling, disabling and recoloring all act on
        // this one material object.
        Material stone = Host.ShowPickup(Items.IncreasedDifficulty).sharedMaterials[0];
        ItemDef item = Items.BarrierEnemiesOnKill;
        Sprite recolored = item.pickupIconSprite;
        With("Hex of Rain", "Stone Color", Color.white, () => Assert.Equal(Color.white, stone.GetColor("_Color")));
        // Turning the feature off restores the vanilla grey, drops the emission map and puts back
        // the original sprite and its addressable key everywhere it is referenced.
        With("Hex Colors", "Enabled", false, () =>
        {
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f), stone.GetColor("_Color"));
            Assert.Null(stone.GetTexture("_EmTex"));
            Assert.Equal("texBarrierEnemiesOnKill", item.pickupIconSprite.name);
            Assert.Equal("RoR2/DLC4/BarrierEnemiesOnKill/texBarrierEnemiesOnKill.png", item.pickupIconSpriteReference.RuntimeKey);
            Assert.Same(item.pickupIconSprite, PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item.itemIndex)).iconSprite);
            Assert.Same(item.pickupIconSprite, BuffCatalog.buffDefs[0].iconSprite);
        });
        // Re-enabling brings back the same recolored sprite object, so it is kept rather than
        // rebuilt.
        Assert.Same(recolored, item.pickupIconSprite);
        Assert.Equal(RainStone, stone.GetColor("_Color"));

        string path = Host.Plugin.Config.ConfigFilePath;
        string original = File.ReadAllText(path);
        Stopwatch watch = Stopwatch.StartNew();
        // Editing the file on disk rather than the setting tests the file-reload path, which only
        // runs when `Update` is pumped.
        File.WriteAllText(path, original.Replace("Stone Color = 2040E0FF", "Stone Color = FF0000FF"));
        Assert.True(StepUntil(() => stone.GetColor("_Color").Equals(new Color(1f, 0f, 0f))));
        // The red color must not appear before about 0.29 s have passed since the write.
        Assert.True(watch.Elapsed.TotalSeconds >= 0.29);
        // Restores the setting through the config API, which reapplies at once without stepping
        // frames.
        Setting<Color>("Hex of Rain", "Stone Color").Value = RainStone;
        Assert.Equal(RainStone, stone.GetColor("_Color"));
    }

    [Fact]
    public void MalformedConfigOnReloadWarnsAndStillReappliesColors()
    {
        Material stone = Host.ShowPickup(Items.HexMountain).sharedMaterials[0];
        string path = Host.Plugin.Config.ConfigFilePath;
        string original = File.ReadAllText(path);
        // Blackening the material directly means only a fresh reapply can give it any other color.
        stone.SetColor(Shader.PropertyToID("_Color"), Color.black);
        try
        {
            File.WriteAllText(path, original + "\nthis line is not a setting\n");
            // The unparsable line makes the reload fail with a logged warning; the colors must
            // still be reapplied afterwards.
            Assert.True(StepUntil(() => Log.ToString().Contains("Couldn't reload config: ")));
            Assert.NotEqual(Color.black, stone.GetColor("_Color"));
        }
        finally
        {
            // The original text is written back even if an assertion fails, so later tests read a
            // valid config.
            File.WriteAllText(path, original);
        }
    }

    [Fact]
    public void LookingGlassGetsTheReworkedStats()
    {
        foreach (ItemDef item in new[] { Items.IncreasedDifficulty, Items.HexMountain, Items.BarrierEnemiesOnKill, Items.ShareItemsWithEnemies })
        {
            ItemStatsDef stats = ItemDefinitions.allItemDefinitions[(int)item.itemIndex];
            // Every description line needs one computed value and one value type, or the stat
            // display would fall out of step.
            Assert.Equal(stats.descriptions.Count, stats.calculateValuesFlat(2).Count);
            Assert.Equal(stats.descriptions.Count, stats.valueTypes.Count);
        }
        // At 2 stacks Greed's stat is 1 − 0.75² = 0.4375 of gold lost.
        Assert.Equal(0.4375f, ItemDefinitions.allItemDefinitions[(int)Items.ShareItemsWithEnemies.itemIndex].calculateValuesFlat(2)[0], 5);
        // At 2 stacks Ossification reports a 30% damage cut lasting 5 + 2 = 7 s.
        Assert.Equal(new[] { 0.3f, 7f }, ItemDefinitions.allItemDefinitions[(int)Items.BarrierEnemiesOnKill.itemIndex].calculateValuesFlat(2));
        // Patience has no stat definition.
        Assert.False(ItemDefinitions.allItemDefinitions.ContainsKey((int)Items.OutOfTPRadius.itemIndex));
    }

    // Steps frames, as the game does, until the condition holds or five seconds pass.
    private static bool StepUntil(Func<bool> condition)
    {
        for (Stopwatch watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 5; Thread.Sleep(20))
        {
            // Each pass calls the plugin's `Update` once and then sleeps 20 ms, so the loop runs
            // about 250 times before giving up.
            Host.PluginObject.SendMessage("Update");
            if (condition())
            {
                return true;
            }
        }
        return false;
    }
}
