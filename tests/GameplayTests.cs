/*
 * Checks the gameplay reworks of the hex items against bodies, fog, kills, gold and minions built
 * through `Host`. Each test gives items to fresh bodies and applies hits, fog ticks or kill procs,
 * then compares health, stats, buffs and money with the expected numbers. The same checks are
 * repeated with each rework disabled through `With`, expecting vanilla behavior and texts. Helpers
 * at the end build a fog controller, fire the Ossification kill proc and run one Greed sharing
 * tick.
 */
using System.IO;
using System.Reflection;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Items;
using UnityEngine;
using Xunit;
using Items = RoR2.DLC4Content.Items;

public class GameplayTests : PluginTest
{
    /// <summary>
    /// Fifty units along x, well outside the radius-10 fog sphere that `MakeFog` centers on the
    /// origin, so bodies placed here count as outside the Teleporter zone.
    /// </summary>
    private static readonly Vector3 Far = new Vector3(50f, 0f, 0f);

    [Fact]
    public void PluginLoadsWithDefaultConfigAndOssificationBuff()
    {
        string config = File.ReadAllText(Host.Plugin.Config.ConfigFilePath);
        foreach (string section in new[] { "Hex of Rain", "Hex of Patience", "Hex of Strife", "Hex of Ossification", "Hex of Greed",
            "Hex of Mimicry", "Hex Colors", "Hex of Pain", "Hex of Acceleration", "Hex of Leaping", "Hex of Loss", "Hex of Misfortune",
            "Hex of Famine", "Hex of Haunting", "Hex of Blindness" })
        {
            Assert.Contains("[" + section + "]", config);
        }
        // These are the configured defaults that the numbers in the later tests are derived from.
        Assert.Contains("Damage Taken Per Stack = 0.15", config);
        Assert.Contains("Boss Damage Taken Per Stack = 0.3", config);
        Assert.Contains("Duration Per Extra Stack = 2", config);
        Assert.Contains("Gold Reduction Per Stack = 0.25", config);
        Assert.Contains("Log Materials = false", config);
        Assert.Contains("Stone Color = 1A1A1AFF", config);
        Assert.Contains("Rune Color = Auto", config);
        Assert.Contains(BuffCatalog.buffDefs, buff => buff.name == "bdHexTweaksOssification" && buff.isDebuff);
    }

    [Fact]
    public void RainWeakensOnlyItsHolderAndHidesTheTeamCount()
    {
        CharacterBody holder = Host.MakeBody("Holder", TeamIndex.Player, Far, (Items.IncreasedDifficulty, 2), (Items.Mimicry, 1));
        CharacterBody other = Host.MakeBody("Other", TeamIndex.Player, Far);
        // Rain held by a player no longer counts toward the team total, while Mimicry still does.
        Assert.Equal(0, Host.TeamCount(Items.IncreasedDifficulty));
        Assert.Equal(1, Host.TeamCount(Items.Mimicry));
        // Two stacks scale the base damage 12 down to 0.64 of it; the other body keeps all vanilla
        // values.
        Assert.Equal(12f * 0.64f, holder.damage, 4);
        Assert.Equal(1f / 1.2f, holder.attackSpeed, 4);
        Assert.Equal(7f / 1.2f, holder.moveSpeed, 4);
        Assert.Equal(1.3f, holder.skillCooldownScale, 4);
        Assert.Equal((12f, 1f, 7f, 1f), (other.damage, other.attackSpeed, other.moveSpeed, other.skillCooldownScale));
        Host.Hit(holder, null, 10f);
        Host.Hit(other, null, 10f);
        // With 0.15 damage taken per stack, 2 stacks turn a 10 hit into 10 × 1.3 = 13, so 87 is
        // left; the other body takes the plain 10.
        Assert.Equal(87f, holder.healthComponent.health, 4);
        Assert.Equal(90f, other.healthComponent.health, 4);
    }

    [Fact]
    public void PatienceHurtsOnlyHoldersByTheirOwnStacks()
    {
        CharacterBody one = Host.MakeBody("One", TeamIndex.Player, Far, (Items.OutOfTPRadius, 1));
        CharacterBody two = Host.MakeBody("Two", TeamIndex.Player, new Vector3(0f, 50f, 0f), (Items.OutOfTPRadius, 2));
        CharacterBody ally = Host.MakeBody("Ally", TeamIndex.Player, new Vector3(0f, 0f, 50f));
        FogDamageController fog = MakeFog(TeamIndex.Player, 3);
        for (int tick = 0; tick < 3; tick++)
        {
            fog.MyFixedUpdate(1f);
        }
        // Team ramp 2.5; own ramps 1.5 and 2: 5 + 12.5 + 20 and 5 + 15 + 25.
        Assert.Equal(62.5f, one.healthComponent.health, 3);
        Assert.Equal(55f, two.healthComponent.health, 3);
        // The ally holds no stacks and takes no fog damage.
        Assert.Equal(100f, ally.healthComponent.health);
    }

    [Fact]
    public void PatienceRescalesLinearAndExponentialRampsToOwnStacks()
    {
        CharacterBody all = Host.MakeBody("All", TeamIndex.Player, Far, (Items.OutOfTPRadius, 3));
        FogDamageController fog = MakeFog(TeamIndex.Player, 3);
        fog.MyFixedUpdate(1f);
        fog.MyFixedUpdate(1f);
        // One body holding all 3 stacks ramps like the team: 5 on the first tick, then 5 + 5 × 2.5
        // = 17.5.
        Assert.Equal(100f - 5f - 17.5f, all.healthComponent.health, 3);

        Host.Clear();
        CharacterBody one = Host.MakeBody("One", TeamIndex.Player, Far, (Items.OutOfTPRadius, 1));
        CharacterBody two = Host.MakeBody("Two", TeamIndex.Player, new Vector3(0f, 50f, 0f), (Items.OutOfTPRadius, 2));
        fog = MakeFog(TeamIndex.Player, 3);
        // The exponential mode is a private field, set through reflection and reset in `finally`
        // so later tests get the linear ramp.
        FieldInfo exponential = typeof(FogDamageController).GetField("incrementExponentially", BindingFlags.NonPublic | BindingFlags.Instance);
        exponential.SetValue(fog, true);
        try
        {
            for (int tick = 0; tick < 3; tick++)
            {
                fog.MyFixedUpdate(1f);
            }
        }
        finally
        {
            exponential.SetValue(fog, false);
        }
        // Vanilla would take 5 x 2.5 and then 5 x 2.5^2 from both.
        Assert.Equal(100f - 5f - 5f * 1.5f - 5f * 1.5f * 1.5f, one.healthComponent.health, 3);
        Assert.Equal(100f - 5f - 5f * 2f - 5f * 2f * 2f, two.healthComponent.health, 3);
    }

    [Fact]
    public void StrifeMakesBossesHitHarderAndResistTheHolder()
    {
        CharacterBody holder = Host.MakeBody("Holder", TeamIndex.Player, Far, (Items.HexMountain, 2));
        CharacterBody boss = Host.MakeBody("Boss", TeamIndex.Monster, Far);
        boss.isBoss = true;
        CharacterBody grunt = Host.MakeBody("Grunt", TeamIndex.Monster, Far);
        // Strife is also hidden from the team total.
        Assert.Equal(0, Host.TeamCount(Items.HexMountain));
        Host.Hit(holder, boss, 10f);
        Host.Hit(holder, grunt, 10f);
        Host.Hit(boss, holder, 10f);
        Host.Hit(grunt, holder, 10f);
        // The boss's 10 hit becomes 10 × (1 + 0.3 × 2) = 16 against 2 stacks, and the grunt's
        // stays 10.
        Assert.Equal(100f - 16f - 10f, holder.healthComponent.health, 3);
        // The holder's 10 hit on the boss lands as only 6.4, while the grunt takes the full 10.
        Assert.Equal(100f - 6.4f, boss.healthComponent.health, 3);
        Assert.Equal(90f, grunt.healthComponent.health, 3);
    }

    [Fact]
    public void OssificationWeakensTheKillerInsteadOfShieldingEnemies()
    {
        CharacterBody killer = Host.MakeBody("Killer", TeamIndex.Player, Far, (Items.BarrierEnemiesOnKill, 2));
        CharacterBody enemy = Host.MakeBody("Enemy", TeamIndex.Monster, Far);
        Kill(killer);
        // No barrier reaches the enemy; the killer gets the debuff instead.
        Assert.Equal(0f, enemy.healthComponent.barrier);
        Host.Hit(enemy, killer, 10f);
        // With the debuff the killer's 10 hit deals 30% less, 7.
        Assert.Equal(93f, enemy.healthComponent.health, 3);
        // Two stacks last 5 + 2 = 7 s: the debuff is still there at 6.9 s and gone at 7.1 s, when
        // the next hit does the full 10.
        killer.Step(6.9f);
        Assert.True(killer.HasBuff(BuffCatalog.buffDefs[0]));
        killer.Step(0.2f);
        Host.Hit(enemy, killer, 10f);
        Assert.Equal(83f, enemy.healthComponent.health, 3);
    }

    [Fact]
    public void OssificationSecondKillRestartsTheDebuff()
    {
        CharacterBody killer = Host.MakeBody("Killer", TeamIndex.Player, Far, (Items.BarrierEnemiesOnKill, 1));
        Kill(killer);
        killer.Step(3f);
        Kill(killer);
        // The second kill renews the single debuff instead of adding a stack, so it runs a fresh 5
        // s from 3 s: still present at 7.9 s, gone by 8.1 s.
        Assert.Equal(1, killer.GetBuffCount(BuffCatalog.buffDefs[0]));
        killer.Step(4.9f);
        Assert.True(killer.HasBuff(BuffCatalog.buffDefs[0]));
        killer.Step(0.2f);
        Assert.False(killer.HasBuff(BuffCatalog.buffDefs[0]));
    }

    [Fact]
    public void GreedCutsGoldToTheNearestCoinAndSharesNothing()
    {
        CharacterBody holder = Host.MakeBody("Holder", TeamIndex.Player, Far, (Items.ShareItemsWithEnemies, 2), (Items.Mimicry, 1));
        CharacterBody monster = Host.MakeBody("Monster", TeamIndex.Monster, Far);
        holder.master.GiveMoney(100);
        // Two stacks keep 0.75² = 0.5625 of the gold: 100 gives 56.25, rounded to 56.
        Assert.Equal(56u, holder.master.money);
        holder.master.GiveMoney(3);
        // 3 × 0.5625 = 1.6875 rounds up to 2, so small payouts still yield at least a coin.
        Assert.Equal(58u, holder.master.money);
        Share(holder);
        // After one sharing tick the monster has received none of the holder's items.
        Assert.Equal(0, monster.inventory.GetItemCountTotal(Items.Mimicry.itemIndex));
    }

    [Fact]
    public void MimicryMinionTargetsOnlyItsOwnerUntilTheNextStage()
    {
        CharacterBody owner = Host.MakeBody("Owner", TeamIndex.Player, new Vector3(20f, 0f, 0f));
        CharacterBody nearer = Host.MakeBody("Nearer", TeamIndex.Player, new Vector3(5f, 0f, 0f));
        BaseAI mimic = Host.MakeMinion("Mimic", TeamIndex.Monster, new Vector3());
        // The mimic starts locked on the nearer player, 5 units away against the owner's 20.
        mimic.currentEnemy.gameObject = nearer.gameObject;
        mimic.currentEnemy.bestHurtBox = nearer.mainHurtBox;
        owner.master.AddDeployable(mimic.body.GetComponent<Deployable>(), DeployableSlot.HexMimic);
        // Registering the mimic in the owner's Hex Mimic slot makes its search return the owner
        // regardless of distance.
        Assert.Same(owner.mainHurtBox, mimic.FindEnemyHurtBox(100f, true, true));
        mimic.ManagedFixedUpdate(0.1f);
        Assert.Same(owner.mainHurtBox, mimic.currentEnemy.bestHurtBox);
        owner.healthComponent.health = 0f;
        mimic.ManagedFixedUpdate(0.1f);
        // Once the owner is dead the mimic has no target rather than switching to the nearer
        // player.
        Assert.Null(mimic.currentEnemy.gameObject);
        new GameObject("Stage").AddComponent<Stage>().BeginServerStage();
        mimic.ManagedFixedUpdate(0.1f);
        // Beginning a new server stage ends the restriction, and the mimic picks the nearest
        // player again.
        Assert.Same(nearer.mainHurtBox, mimic.currentEnemy.bestHurtBox);
    }

    [Fact]
    public void ItemTextsDescribeTheReworksWithConfiguredNumbers()
    {
        Assert.Equal("Petrichor V <style=cDeath>weighs you down</style>.", Text("ITEM_INCREASEDDIFFICULTY_PICKUP"));
        With("Hex of Rain", "Damage Taken Per Stack", 0.25f,
            () => Assert.StartsWith("You take <style=cDeath>25%</style> more damage", Text("ITEM_INCREASEDDIFFICULTY_DESC")));
        Assert.Equal("Outside the Teleporter's radius you take <style=cDeath>rising damage</style>.", Text("ITEM_OUTOFTPRADIUS_DESC"));
        Assert.Contains("Teleporter's radius <style=cDeath>hurts</style>", Text("ITEM_OUTOFTPRADIUS_PICKUP"));
        Assert.Contains("<style=cDeath>30%</style> <style=cStack>(+30% per stack)</style> more damage from", Text("ITEM_HEXMOUNTAIN_DESC"));
        Assert.Contains("Bosses <style=cDeath>hit you harder</style>", Text("ITEM_HEXMOUNTAIN_PICKUP"));
        Assert.Equal("After killing an enemy, you deal <style=cDeath>30%</style> less damage for <style=cIsUtility>5s</style> " +
            "<style=cStack>(+2s per stack)</style>.", Text("ITEM_BARRIERENEMIES_DESC"));
        Assert.Contains("<style=cDeath>deal less damage</style>", Text("ITEM_BARRIERENEMIES_PICKUP"));
        Assert.Contains("<style=cDeath>25%</style> <style=cStack>(+25% per stack, multiplicative)</style> less gold", Text("ITEM_SHAREITEMS_DESC"));
        Assert.Equal("You <style=cDeath>earn less gold</style>.", Text("ITEM_SHAREITEMS_PICKUP"));
        Assert.Equal("A Mimic follows you. It only hunts <style=cDeath>you</style>.", Text("ITEM_MIMICRY_PICKUP"));
        Assert.EndsWith("hunts players. The Mimic only targets <style=cDeath>you</style>.", Text("ITEM_MIMICRY_DESC"));
    }

    [Fact]
    public void DisabledReworksLeaveVanillaBodiesAndTexts()
    {
        // One player carries every reworked hex, so each `With` block below turns off a single
        // rework and checks the vanilla result.
        CharacterBody player = Host.MakeBody("Player", TeamIndex.Player, new Vector3(20f, 0f, 0f), (Items.IncreasedDifficulty, 2),
            (Items.HexMountain, 1), (Items.BarrierEnemiesOnKill, 1), (Items.ShareItemsWithEnemies, 2));
        CharacterBody boss = Host.MakeBody("Boss", TeamIndex.Monster, Far);
        boss.isBoss = true;
        With("Hex of Rain", "Enabled", false, () =>
        {
            // With Rain disabled its stacks count toward the team total again.
            Assert.Equal(2, Host.TeamCount(Items.IncreasedDifficulty));
            // Stats are cached on the body, so they are recomputed after the rework is turned off.
            player.RecalculateStats();
            Assert.Equal((12f, 1f, 7f, 1f), (player.damage, player.attackSpeed, player.moveSpeed, player.skillCooldownScale));
            Assert.Equal("The storm grows fiercer.", Text("ITEM_INCREASEDDIFFICULTY_PICKUP"));
        });
        With("Hex of Strife", "Enabled", false, () =>
        {
            Assert.Equal(1, Host.TeamCount(Items.HexMountain));
            Host.Hit(boss, player, 10f);
            Assert.Equal(90f, boss.healthComponent.health, 3);
            Assert.StartsWith("Adds a", Text("ITEM_HEXMOUNTAIN_DESC"));
        });
        With("Hex of Ossification", "Enabled", false, () =>
        {
            Kill(player);
            // Vanilla Ossification gives the boss 10 barrier, and the player gets no debuff.
            Assert.Equal(10f, boss.healthComponent.barrier, 3);
            Assert.False(player.HasBuff(BuffCatalog.buffDefs[0]));
            Assert.Equal("Killing shields your enemies.", Text("ITEM_BARRIERENEMIES_PICKUP"));
        });
        With("Hex of Greed", "Enabled", false, () =>
        {
            player.master.GiveMoney(3);
            // Vanilla Greed leaves the 3 gold uncut.
            Assert.Equal(3u, player.master.money);
            Share(player);
            // Vanilla sharing copies the player's Strife stack to the boss.
            Assert.Equal(1, boss.inventory.GetItemCountTotal(Items.HexMountain.itemIndex));
            Assert.Equal("Your enemies share your items.", Text("ITEM_SHAREITEMS_PICKUP"));
        });
        With("Hex of Mimicry", "Enabled", false, () =>
        {
            BaseAI mimic = Host.MakeMinion("Mimic", TeamIndex.Monster, new Vector3());
            player.master.AddDeployable(mimic.body.GetComponent<Deployable>(), DeployableSlot.HexMimic);
            // Without the rework the mimic's search finds nothing for its owner within 10 units.
            Assert.Null(mimic.FindEnemyHurtBox(10f, true, true));
            Assert.Equal("A Mimic follows you.", Text("ITEM_MIMICRY_PICKUP"));
        });
        With("Hex of Patience", "Enabled", false, () =>
        {
            CharacterBody ally = Host.MakeBody("Ally", TeamIndex.Neutral, Far);
            FogDamageController fog = MakeFog(TeamIndex.Neutral, 1);
            fog.MyFixedUpdate(1f);
            // Vanilla Patience hurts a non-holder on the team with the base 5 on the first tick.
            Assert.Equal(95f, ally.healthComponent.health, 3);
            Assert.EndsWith("applies to your allies as well</style>.", Text("ITEM_OUTOFTPRADIUS_DESC"));
        });
    }

    private static FogDamageController MakeFog(TeamIndex team, int itemCount)
    {
        // Registers a damager for the team with the given item count and a radius-10 sphere at the
        // origin, then returns that team's controller.
        OutOfTPRadiusManager.InstantiateDamagerForTeam(new SphereZone(new Vector3(), 10f), team, itemCount);
        return OutOfTPRadiusManager.GetFogDamageController(team);
    }

    private static void Kill(CharacterBody killer)
    {
        // Fires the proc as if the killer landed a kill, passing its effective Ossification count
        // and the player team.
        GlobalEventManager.ProcBarrierEnemiesOnKill(new DamageReport { attackerBody = killer },
            killer.inventory.GetItemCountEffective(Items.BarrierEnemiesOnKill), null, TeamIndex.Player);
    }

    private static void Share(CharacterBody holder)
    {
        // Sharing only happens when the behaviour's `FixedUpdate` runs, so the helper adds it,
        // sets its body and triggers one tick by message.
        ShareItemsWithEnemiesBehaviour share = holder.gameObject.AddComponent<ShareItemsWithEnemiesBehaviour>();
        share.body = holder;
        holder.gameObject.SendMessage("FixedUpdate");
    }
}
