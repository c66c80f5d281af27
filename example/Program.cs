// The start: loads the plugin as BepInEx would, loads the game's content, makes the game's calls
// for each of the plugin's jobs and prints what comes back, then steps frames until Enter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Items;
using UnityEngine;
using Items = RoR2.DLC4Content.Items;

// The config directory sits under the working directory, so running from another folder reads and
// writes a different config; the same path is reused below to look for the icon folder.
string configPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
Host.LoadPlugin(configPath);
Host.LoadContent();
Console.WriteLine("Loaded " + HexTweaks.HexTweaksPlugin.PluginName + "; config: " + Host.Plugin.Config.ConfigFilePath);

Console.WriteLine("\n== Hex of Rain ==");
// Rain and Plain differ only in their items, so each printed pair compares a holder with a
// baseline body of the same team.
CharacterBody rain = Host.MakeBody("Rain", TeamIndex.Player, new Vector3(), (Items.IncreasedDifficulty, 2), (Items.Mimicry, 1));
CharacterBody plain = Host.MakeBody("Plain", TeamIndex.Player, new Vector3());
Console.WriteLine("Team count of Rain: " + Host.TeamCount(Items.IncreasedDifficulty) + "; of Mimicry: " + Host.TeamCount(Items.Mimicry));
Console.WriteLine($"Holder: damage {rain.damage}, attack speed {rain.attackSpeed:0.###}, move speed {rain.moveSpeed:0.###}, cooldowns x{rain.skillCooldownScale:0.###}");
Console.WriteLine($"Without Rain: damage {plain.damage}, attack speed {plain.attackSpeed}, move speed {plain.moveSpeed}, cooldowns x{plain.skillCooldownScale}");
Host.Hit(rain, null, 10f);
Host.Hit(plain, null, 10f);
// Health lost is read as 100 minus what is left, which holds only because HealthComponent starts
// health and full health at 100 and nothing heals in between.
Console.WriteLine($"A 10 damage hit takes {100f - rain.healthComponent.health:0.##} from the holder, {100f - plain.healthComponent.health:0.##} from the other");
// TeamComponent keeps every member in a static list that the team sums, fog ticks and enemy
// searches read, so each section ends with Host.Clear before the next one makes bodies.
Host.Clear();

Console.WriteLine("\n== Hex of Patience ==");
CharacterBody one = Host.MakeBody("OneStack", TeamIndex.Player, new Vector3(50f, 0f, 0f), (Items.OutOfTPRadius, 1));
CharacterBody two = Host.MakeBody("TwoStacks", TeamIndex.Player, new Vector3(0f, 50f, 0f), (Items.OutOfTPRadius, 2));
CharacterBody ally = Host.MakeBody("Ally", TeamIndex.Player, new Vector3(0f, 0f, 50f));
// The safe zone has a radius of 10 round the origin and each body stands 50 away, so all three are
// outside it; unhooked, the ramp coefficient becomes 1.5 + 0.5 × (count - 1), for example 2.5 for
// a count of 3.
OutOfTPRadiusManager.InstantiateDamagerForTeam(new SphereZone(new Vector3(), 10f), TeamIndex.Player, Host.TeamCount(Items.OutOfTPRadius));
FogDamageController fog = OutOfTPRadiusManager.GetFogDamageController(TeamIndex.Player);
// A delta of 1 is exactly one tick period, so each call runs one tick; unhooked at a coefficient
// of 1.5, ticks deal 5, then 12.5, then 20. The ally has no stacks, so its line shows the fog
// without the item.
for (int tick = 1; tick <= 3; tick++)
{
    fog.MyFixedUpdate(1f);
    Console.WriteLine($"Tick {tick}: health of 1 stack {one.healthComponent.health:0.##}, 2 stacks {two.healthComponent.health:0.##}, no stacks {ally.healthComponent.health:0.##}");
}
Host.Clear();

Console.WriteLine("\n== Hex of Strife ==");
CharacterBody strife = Host.MakeBody("Strife", TeamIndex.Player, new Vector3(), (Items.HexMountain, 2));
CharacterBody boss = Host.MakeBody("Boss", TeamIndex.Monster, new Vector3());
boss.isBoss = true;
CharacterBody grunt = Host.MakeBody("Grunt", TeamIndex.Monster, new Vector3());
Console.WriteLine("Team count of Strife: " + Host.TeamCount(Items.HexMountain));
// Host.Hit takes the victim first and the attacker second, as the printed lines read them.
Host.Hit(strife, boss, 10f);
Console.WriteLine($"A boss's 10 damage hit takes {100f - strife.healthComponent.health:0.##} from the holder");
Host.Hit(boss, strife, 10f);
Host.Hit(grunt, strife, 10f);
Console.WriteLine($"The holder's 10 damage hit takes {100f - boss.healthComponent.health:0.##} from a boss, {100f - grunt.healthComponent.health:0.##} from a grunt");
Host.Clear();

Console.WriteLine("\n== Hex of Ossification ==");
CharacterBody killer = Host.MakeBody("Killer", TeamIndex.Player, new Vector3(), (Items.BarrierEnemiesOnKill, 2));
CharacterBody enemy = Host.MakeBody("Enemy", TeamIndex.Monster, new Vector3());
// The kill goes straight into the hook chain with no victim and a report naming only the killer;
// unhooked, each living body off the Player team gains 100 × 0.1 × 2 = 20 barrier, and the
// killer's own team gains none.
GlobalEventManager.ProcBarrierEnemiesOnKill(new DamageReport { attackerBody = killer }, 2, null, TeamIndex.Player);
Console.WriteLine("Enemy barrier after a kill: " + enemy.healthComponent.barrier);
// Hits land at 0, 2, 4, 6 and 8 seconds; Step runs down only the killer's timed buffs, by 2
// seconds after each hit. Barrier is spent before health, so early hits may take nothing.
for (float seconds = 0f; seconds <= 8f; seconds += 2f)
{
    float before = enemy.healthComponent.health;
    Host.Hit(enemy, killer, 10f);
    Console.WriteLine($"{seconds}s after the kill, a 10 damage hit takes {before - enemy.healthComponent.health:0.##}");
    killer.Step(2f);
}
Host.Clear();

Console.WriteLine("\n== Hex of Greed ==");
CharacterBody greed = Host.MakeBody("Greed", TeamIndex.Player, new Vector3(), (Items.ShareItemsWithEnemies, 2), (Items.Mimicry, 1));
CharacterBody monster = Host.MakeBody("Monster", TeamIndex.Monster, new Vector3());
// GiveMoney runs through its hook chain; unhooked it simply adds, so any total other than 100
// comes from a hook.
greed.master.GiveMoney(100);
Console.WriteLine("100 gold with 2 stacks gives " + greed.master.money);
// The component gets its body before the message because the vanilla body reads body.inventory;
// SendMessage calls the private FixedUpdate once, since nothing steps frames here.
ShareItemsWithEnemiesBehaviour share = greed.gameObject.AddComponent<ShareItemsWithEnemiesBehaviour>();
share.body = greed;
greed.gameObject.SendMessage("FixedUpdate");
// Unhooked, each Monster body gets at least the holder's count of every item but the sharing item,
// so 1 Mimicry.
Console.WriteLine("Monster's Mimicry count after item sharing: " + monster.inventory.GetItemCountTotal(Items.Mimicry.itemIndex));
Host.Clear();

Console.WriteLine("\n== Hex of Mimicry ==");
// Nearer stands 5 from the mimic and Owner 20, both on the Player team, so the vanilla
// nearest-enemy search alone would pick Nearer.
CharacterBody owner = Host.MakeBody("Owner", TeamIndex.Player, new Vector3(20f, 0f, 0f));
CharacterBody nearer = Host.MakeBody("Nearer", TeamIndex.Player, new Vector3(5f, 0f, 0f));
BaseAI mimic = Host.MakeMinion("Mimic", TeamIndex.Monster, new Vector3());
// The mimic is registered as Owner's deployable in the HexMimic slot through the AddDeployable
// hook chain before any search runs.
owner.master.AddDeployable(mimic.body.GetComponent<Deployable>(), DeployableSlot.HexMimic);
Console.WriteLine("FindEnemyHurtBox finds " + Name(mimic.FindEnemyHurtBox(100f, true, true)));
// The mimic starts with no target and zero attention, so this first tick always searches.
mimic.ManagedFixedUpdate(0.1f);
Console.WriteLine("After a tick the mimic targets " + Name(mimic.currentEnemy.bestHurtBox));
// At zero health alive is false, so the owner drops out of every living-body search and, if it was
// the target, the next tick searches again.
owner.healthComponent.health = 0f;
mimic.ManagedFixedUpdate(0.1f);
Console.WriteLine("Once the owner is dead it targets " + Name(mimic.currentEnemy.bestHurtBox));
// Starting a stage raises Stage.onServerStageBegin for its listeners before the mimic ticks again.
new GameObject("Stage").AddComponent<Stage>().BeginServerStage();
mimic.ManagedFixedUpdate(0.1f);
Console.WriteLine("On the next stage it targets " + Name(mimic.currentEnemy.bestHurtBox));
Host.Clear();

Console.WriteLine("\n== Item texts ==");
// Each name builds ITEM_<name>_PICKUP and ITEM_<name>_DESC tokens; unhooked, a token with no
// string set prints as the token itself.
foreach (string item in new[] { "INCREASEDDIFFICULTY", "OUTOFTPRADIUS", "HEXMOUNTAIN", "BARRIERENEMIES", "SHAREITEMS", "MIMICRY" })
{
    Console.WriteLine(item + ": " + Host.Language.GetLocalizedStringByToken("ITEM_" + item + "_PICKUP"));
    Console.WriteLine("    " + Host.Language.GetLocalizedStringByToken("ITEM_" + item + "_DESC"));
}

Console.WriteLine("\n== Hex colors ==");
foreach (ItemDef item in new[] { Items.IncreasedDifficulty, Items.BarrierEnemiesOnKill })
{
    foreach (Material material in Host.ShowPickup(item).sharedMaterials)
    {
        // GetTexture gives null where no emission texture is set, and Unity's object truth test
        // turns that into none.
        Console.WriteLine($"{material.name}: _Color {material.GetColor("_Color")}, _EmColor {material.GetColor("_EmColor")}, " +
            $"_EmTex {(material.GetTexture("_EmTex") ? material.GetTexture("_EmTex").name : "none")}, _EmPower {material.GetFloat("_EmPower")}");
    }
}

Console.WriteLine("\n== Hex icons ==");
foreach (ItemDef item in new[] { Items.IncreasedDifficulty, Items.BarrierEnemiesOnKill, Items.Blindness })
{
    // GetPixels32 lists rows from the bottom up, and the indices assume a 32-pixel-wide icon: 8 *
    // 32 + 16 is row 8, column 16. The last test is true only while the pickup's sprite, copied
    // when PickupCatalog.Init ran, is still the item's sprite.
    Color32[] pixels = item.pickupIconSprite.texture.GetPixels32();
    Console.WriteLine($"{item.name}: icon '{item.pickupIconSprite.name}', stone {(Color)pixels[8 * 32 + 16]}, rune {(Color)pixels[16 * 32 + 16]}, " +
        $"outline {(Color)pixels[3 * 32 + 16]}, corner {(Color)pixels[0]}, pickup shows it: {PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item.itemIndex)).iconSprite == item.pickupIconSprite}");
}
// This reads the first buff in the catalog, so it names the Ossification buff only while that one
// is registered first.
Console.WriteLine("Ossification buff icon: " + BuffCatalog.buffDefs[0].iconSprite.name);
string icons = Path.Combine(configPath, "HexTweaksIcons");
Console.WriteLine(Directory.Exists(icons) ? "Icon PNGs in " + icons : "Turn on Log Materials to write the icon PNGs.");

Console.WriteLine("\n== LookingGlass stats at 2 stacks ==");
foreach (ItemDef item in new[] { Items.IncreasedDifficulty, Items.HexMountain, Items.BarrierEnemiesOnKill, Items.ShareItemsWithEnemies })
{
    // ItemDefinitions is indexed by the item's index; values pair with descriptions by position,
    // so a value list shorter than the descriptions throws.
    ItemStatsDef stats = ItemDefinitions.allItemDefinitions[(int)item.itemIndex];
    List<float> values = stats.calculateValuesFlat(2);
    Console.WriteLine(item.name + ": " + string.Join(", ", stats.descriptions.Select((description, i) => description + values[i])));
}

Console.WriteLine("\nEdit " + Host.Plugin.Config.ConfigFilePath + " to see the colors change; press Enter to quit.");
Material watched = Host.ShowPickup(Items.IncreasedDifficulty).sharedMaterials[0];
Color shown = watched.GetColor("_Color");
// ReadLine runs on a worker task so the loop can keep calling the plugin's Update about every 50
// ms and print the stone color whenever it differs from the last one shown.
Task enter = Task.Run(Console.In.ReadLine);
while (!enter.IsCompleted)
{
    Host.PluginObject.SendMessage("Update");
    if (!watched.GetColor("_Color").Equals(shown))
    {
        shown = watched.GetColor("_Color");
        Console.WriteLine("Hex of Rain's stone is now " + shown);
    }
    Thread.Sleep(50);
}
UnityEngine.Object.Destroy(Host.PluginObject);

// Unity's truth test makes both null and destroyed hurt boxes print as nothing.
static string Name(HurtBox hurtBox)
{
    return hurtBox ? hurtBox.name : "nothing";
}
