// The host's part: what BepInEx and the game do around the plugin. It loads the plugin, loads
// the game's content into the stand-in catalogs and builds the bodies, pickups and zones that
// the game's calls need. The example and the tests both use it.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HexTweaks;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

public static class Host
{
    public const string LookingGlassGuid = "droppod.lookingglass";

    // The hex items in DLC4Content.Items, by field name.
    private static readonly string[] HexItems =
    {
        "OutOfTPRadius", "HexCurse", "IncreasedDifficulty", "SlipperyGround", "HexMountain", "WeakAssHamstring",
        "BarrierEnemiesOnKill", "RoamingItemDisable", "ShareItemsWithEnemies", "RandomDebuffOnInteract", "Mimicry",
        "LowerHealing", "HexHaunting", "Blindness"
    };

    // The game's own texts for the tokens that the plugin rewrites.
    private static readonly Dictionary<string, string> VanillaStrings = new Dictionary<string, string>
    {
        ["ITEM_INCREASEDDIFFICULTY_PICKUP"] = "The storm grows fiercer.",
        ["ITEM_INCREASEDDIFFICULTY_DESC"] = "The run's difficulty rises faster <style=cStack>(more per stack)</style>.",
        ["ITEM_OUTOFTPRADIUS_PICKUP"] = "Leaving the Teleporter's radius hurts.",
        ["ITEM_OUTOFTPRADIUS_DESC"] = "Outside the Teleporter's radius you take <style=cDeath>rising damage</style>.\n<style=cHumanObjective>This effect applies to your allies as well</style>.",
        ["ITEM_HEXMOUNTAIN_PICKUP"] = "The Teleporter calls more bosses.",
        ["ITEM_HEXMOUNTAIN_DESC"] = "Adds a <style=cDeath>Shrine of the Mountain</style> effect to each Teleporter event per stack.",
        ["ITEM_BARRIERENEMIES_PICKUP"] = "Killing shields your enemies.",
        ["ITEM_BARRIERENEMIES_DESC"] = "When you kill an enemy, every other enemy <style=cDeath>gains barrier</style>.",
        ["ITEM_SHAREITEMS_PICKUP"] = "Your enemies share your items.",
        ["ITEM_SHAREITEMS_DESC"] = "Enemies <style=cDeath>receive copies</style> of your other items.",
        ["ITEM_MIMICRY_PICKUP"] = "A Mimic follows you.",
        ["ITEM_MIMICRY_DESC"] = "Spawns a <style=cDeath>Mimic</style> that hunts players."
    };

    private static readonly List<GameObject> spawned = new List<GameObject>();

    public static readonly Language Language = new Language();
    public static readonly Shader StandardShader = new Shader("Hopoo Games/Deferred/Standard",
        ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_EmColor", ShaderPropertyType.Color),
        ("_EmTex", ShaderPropertyType.Texture), ("_EmPower", ShaderPropertyType.Float));
    public static Material StoneMaterial;
    public static Material RuneMaterial;
    public static GameObject PluginObject;
    public static HexTweaksPlugin Plugin;

    // Loads the plugin as BepInEx does, with LookingGlass loaded beside it.
    public static void LoadPlugin(string configPath)
    {
        Paths.ConfigPath = configPath;
        Chainloader.PluginInfos[LookingGlassGuid] = new PluginInfo();
        PluginObject = new GameObject("BepInEx_Manager");
        Plugin = PluginObject.AddComponent<HexTweaksPlugin>();
    }

    // Loads the hex items with their icons, the hex pickup model's materials and the language,
    // then makes the item and pickup catalogs available.
    public static void LoadContent()
    {
        ItemDef[] items = new ItemDef[HexItems.Length];
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = ScriptableObject.CreateInstance<ItemDef>();
            items[i].name = HexItems[i];
            items[i].pickupIconSprite = DrawHexIcon("tex" + HexItems[i]);
            string key = "RoR2/DLC4/" + HexItems[i] + "/tex" + HexItems[i] + ".png";
            items[i].pickupIconSpriteReference = new AssetReferenceT<Sprite>(key);
            Addressables.Register(key, items[i].pickupIconSprite);
            typeof(DLC4Content.Items).GetField(HexItems[i]).SetValue(null, items[i]);
        }
        StoneMaterial = MakeMaterial("matHexStone", new Color(0.5f, 0.5f, 0.5f), Color.black);
        RuneMaterial = MakeMaterial("matHexRune", new Color(0.67f, 0.86f, 0.16f), new Color(0.67f, 0.86f, 0.16f));
        foreach (KeyValuePair<string, string> text in VanillaStrings)
        {
            Language.SetStringByToken(text.Key, text.Value);
        }
        ItemCatalog.SetItemDefs(items);
        ItemCatalog.availability.MakeAvailable();
        PickupCatalog.Init();
        PickupCatalog.availability.MakeAvailable();
    }

    // A 32 pixel icon: a grey stone disc on a transparent ground, rimmed and marked with a
    // cross of yellow-green runes.
    private static Sprite DrawHexIcon(string name)
    {
        const int size = 32;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = (float)Math.Sqrt((x - 15.5) * (x - 15.5) + (y - 15.5) * (y - 15.5));
                bool rune = Math.Abs(x - 16) <= 1 && Math.Abs(y - 16) <= 5 || Math.Abs(y - 16) <= 1 && Math.Abs(x - 16) <= 6;
                pixels[y * size + x] = distance > 14f ? new Color32(255, 255, 255, 0)
                    : distance > 11.5f || rune ? new Color32(170, 220, 40, 255)
                    : new Color32((byte)(100 + y), (byte)(100 + y), (byte)(104 + y), 255);
            }
        }
        texture.SetPixels32(pixels);
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    private static Material MakeMaterial(string name, Color color, Color emission)
    {
        Material material = new Material(StandardShader) { name = name };
        material.SetColor(Shader.PropertyToID("_Color"), color);
        material.SetTexture(Shader.PropertyToID("_MainTex"), new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "tex" + name });
        material.SetColor(Shader.PropertyToID("_EmColor"), emission);
        material.SetFloat(Shader.PropertyToID("_EmPower"), 0f);
        return material;
    }

    // A pickup of the item whose model, with the stone and rune materials, has just been found.
    public static Renderer ShowPickup(ItemDef item)
    {
        PickupDisplay display = Spawn("PickupDisplay").AddComponent<PickupDisplay>();
        display.SetPickupIndex(PickupCatalog.FindPickupIndex(item.itemIndex));
        GameObject model = Spawn("mdlHexPickup");
        model.transform.parent = display.transform;
        Renderer renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { StoneMaterial, RuneMaterial };
        display.modelRenderers.Add(renderer);
        display.OnModelInstanceDiscovered(true);
        return renderer;
    }

    // A body on a team, with its master, inventory, health and hurt box.
    public static CharacterBody MakeBody(string name, TeamIndex team, Vector3 position, params (ItemDef item, int count)[] items)
    {
        GameObject masterObject = Spawn(name + "Master");
        CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
        master.inventory = masterObject.AddComponent<Inventory>();
        foreach ((ItemDef item, int count) in items)
        {
            master.inventory.GiveItem(item, count);
        }
        GameObject bodyObject = Spawn(name + "Body");
        bodyObject.transform.position = position;
        CharacterBody body = bodyObject.AddComponent<CharacterBody>();
        bodyObject.AddComponent<TeamComponent>().teamIndex = team;
        body.healthComponent = bodyObject.AddComponent<HealthComponent>();
        body.mainHurtBox = bodyObject.AddComponent<HurtBox>();
        body.mainHurtBox.healthComponent = body.healthComponent;
        body.inventory = master.inventory;
        body.master = master;
        master.body = body;
        body.RecalculateStats();
        return body;
    }

    // A minion body whose master has an AI.
    public static BaseAI MakeMinion(string name, TeamIndex team, Vector3 position)
    {
        CharacterBody body = MakeBody(name, team, position);
        body.gameObject.AddComponent<Deployable>();
        BaseAI ai = body.master.gameObject.AddComponent<BaseAI>();
        ai.body = body;
        return ai;
    }

    // The Player team's stacks of the item, as the game counts them.
    public static int TeamCount(ItemDef item)
    {
        return Util.GetTotalItemCountFromTeam(new Util.GetTotalItemCountFromTeamArgs { teamIndex = TeamIndex.Player, itemIndex = item.itemIndex });
    }

    public static void Hit(CharacterBody victim, CharacterBody attacker, float damage)
    {
        victim.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = attacker ? attacker.gameObject : null });
    }

    // Ends every body, master and pickup spawned so far.
    public static void Clear()
    {
        spawned.ForEach(UnityEngine.Object.Destroy);
        spawned.Clear();
    }

    private static GameObject Spawn(string name)
    {
        GameObject gameObject = new GameObject(name);
        spawned.Add(gameObject);
        return gameObject;
    }
}

// The Teleporter's radius around a point.
public class SphereZone : IZone
{
    private readonly Vector3 center;
    private readonly float radius;

    public SphereZone(Vector3 center, float radius)
    {
        this.center = center;
        this.radius = radius;
    }

    public bool IsInBounds(Vector3 position)
    {
        float dx = position.x - center.x, dy = position.y - center.y, dz = position.z - center.z;
        return dx * dx + dy * dy + dz * dz <= radius * radius;
    }
}
