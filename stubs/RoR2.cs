// Stand-in for the game's RoR2 assembly: its item, pickup and buff catalogs, the bodies, masters
// and AIs the plugin reads, and plain vanilla bodies of the methods it hooks. Each hooked method
// runs through its On.* hook chain (MMHOOK.cs) down to the Vanilla* body here.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum TeamIndex
    {
        None = -1,
        Neutral,
        Player,
        Monster
    }

    public enum DeployableSlot
    {
        HexMimic
    }

    public class ResourceAvailability
    {
        private Action onAvailable;

        public bool available { get; private set; }

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
            }
            else
            {
                onAvailable += callback;
            }
        }

        // Host side: the catalog has loaded.
        public void MakeAvailable()
        {
            available = true;
            Action callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;

        public AssetReferenceT<Sprite> GetIconReference()
        {
            return pickupIconSpriteReference;
        }
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef OutOfTPRadius;
            public static ItemDef HexCurse;
            public static ItemDef IncreasedDifficulty;
            public static ItemDef SlipperyGround;
            public static ItemDef HexMountain;
            public static ItemDef WeakAssHamstring;
            public static ItemDef BarrierEnemiesOnKill;
            public static ItemDef RoamingItemDisable;
            public static ItemDef ShareItemsWithEnemies;
            public static ItemDef RandomDebuffOnInteract;
            public static ItemDef Mimicry;
            public static ItemDef LowerHealing;
            public static ItemDef HexHaunting;
            public static ItemDef Blindness;
        }
    }

    public static class ItemCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        internal static ItemDef[] itemDefs = new ItemDef[0];

        // Host side: loading content gives each item its index.
        public static void SetItemDefs(ItemDef[] newItemDefs)
        {
            itemDefs = newItemDefs;
            for (int i = 0; i < itemDefs.Length; i++)
            {
                itemDefs[i].itemIndex = (ItemIndex)i;
            }
        }
    }

    public struct PickupIndex
    {
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }
    }

    public class PickupDef
    {
        public ItemIndex itemIndex;
        public Sprite iconSprite;
        public Texture iconTexture;
        public AssetReferenceT<Sprite> iconSpriteReference;
    }

    public static class PickupCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        private static PickupDef[] entries = new PickupDef[0];

        // Host side: one pickup per item, with the item's icon.
        public static void Init()
        {
            entries = ItemCatalog.itemDefs.Select(item => new PickupDef
            {
                itemIndex = item.itemIndex,
                iconSprite = item.pickupIconSprite,
                iconTexture = item.pickupIconSprite ? item.pickupIconSprite.texture : null,
                iconSpriteReference = item.pickupIconSpriteReference
            }).ToArray();
        }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            return new PickupIndex(Array.FindIndex(entries, pickup => pickup.itemIndex == itemIndex));
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            return pickupIndex.value >= 0 && pickupIndex.value < entries.Length ? entries[pickupIndex.value] : null;
        }
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public bool canStack;
        public bool isDebuff;
        public Sprite iconSprite;
    }

    public static class BuffCatalog
    {
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
    }

    public class Inventory : MonoBehaviour
    {
        internal readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();

        /// <summary>
        /// No inventory-changed event is raised in this stub, unlike the game's GiveItem.
        /// </summary>
        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            itemStacks[itemDef.itemIndex] = GetItemCountTotal(itemDef.itemIndex) + count;
        }

        public int GetItemCountTotal(ItemIndex itemIndex)
        {
            return itemStacks.TryGetValue(itemIndex, out int count) ? count : 0;
        }

        public int GetItemCountEffective(ItemDef itemDef)
        {
            return itemDef ? GetItemCountTotal(itemDef.itemIndex) : 0;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent> all = new List<TeamComponent>();

        public TeamIndex teamIndex;

        public CharacterBody body => GetComponent<CharacterBody>();

        private void Awake()
        {
            all.Add(this);
        }

        public static IReadOnlyList<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
        {
            return all.Where(member => member && member.teamIndex == teamIndex).ToList();
        }

        internal static IEnumerable<CharacterBody> LivingBodiesNotOf(TeamIndex teamIndex)
        {
            return all.Where(member => member && member.teamIndex != teamIndex).Select(member => member.body)
                .Where(body => body && body.healthComponent && body.healthComponent.alive);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        private class TimedBuff
        {
            public BuffDef buffDef;
            public float timer;
        }

        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        public Inventory inventory;
        public CharacterMaster master;
        public HealthComponent healthComponent;
        public HurtBox mainHurtBox;
        public bool isBoss;

        public float baseDamage = 12f;
        public float baseAttackSpeed = 1f;
        public float baseMoveSpeed = 7f;
        public float damage;
        public float attackSpeed;
        public float moveSpeed;
        public float skillCooldownScale = 1f;

        /// <summary>
        /// Only these four stats are computed here, from R2API's args; the game's method computes
        /// every stat from items and buffs.
        /// </summary>
        public void RecalculateStats()
        {
            RecalculateStatsAPI.StatHookEventArgs args = RecalculateStatsAPI.GetArgs(this);
            damage = baseDamage * args.damageTotalMult;
            attackSpeed = baseAttackSpeed / (1f + args.attackSpeedReductionMultAdd);
            moveSpeed = baseMoveSpeed / (1f + args.moveSpeedReductionMultAdd);
            skillCooldownScale = 1f + args.allSkills.cooldownMultAdd;
        }

        public bool HasBuff(BuffDef buffDef)
        {
            return GetBuffCount(buffDef) > 0;
        }

        // Host side: how many timers of the buff run.
        public int GetBuffCount(BuffDef buffDef)
        {
            return timedBuffs.Count(buff => buff.buffDef == buffDef);
        }

        /// <summary>
        /// canStack is ignored in this stub: each call adds another timer and raises the count,
        /// where the game keeps a single refreshed timer for a buff that can't stack.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            timedBuffs.Add(new TimedBuff { buffDef = buffDef, timer = duration });
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            timedBuffs.RemoveAll(buff => buff.buffDef == buffDef);
        }

        // Host side: runs the timed buffs down.
        public void Step(float deltaTime)
        {
            foreach (TimedBuff buff in timedBuffs)
            {
                buff.timer -= deltaTime;
            }
            timedBuffs.RemoveAll(buff => buff.timer <= 0f);
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        internal readonly List<(Deployable deployable, DeployableSlot slot)> deployables = new List<(Deployable, DeployableSlot)>();

        public Inventory inventory;
        public CharacterBody body;
        public uint money;

        public CharacterBody GetBody()
        {
            return body;
        }

        /// <summary>
        /// bypassStatManager is ignored in this stub; the game uses it to skip stat tracking.
        /// </summary>
        public void GiveMoney(uint amount, bool bypassStatManager = false)
        {
            On.RoR2.CharacterMaster.CallGiveMoney_uint_bool(this, amount, bypassStatManager);
        }

        public void AddDeployable(Deployable deployable, DeployableSlot slot)
        {
            On.RoR2.CharacterMaster.CallAddDeployable(this, deployable, slot);
        }

        internal void VanillaGiveMoney(uint amount, bool bypassStatManager)
        {
            money += amount;
        }

        internal void VanillaAddDeployable(Deployable deployable, DeployableSlot slot)
        {
            deployables.Add((deployable, slot));
        }
    }

    public class Deployable : MonoBehaviour
    {
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
    }

    public class DamageReport
    {
        public CharacterBody attackerBody;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float fullHealth = 100f;
        public float health = 100f;
        public float barrier;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo damageInfo)
        {
            On.RoR2.HealthComponent.CallTakeDamageProcess(this, damageInfo);
        }

        // Barrier absorbs first, then health falls.
        internal void VanillaTakeDamageProcess(DamageInfo damageInfo)
        {
            float absorbed = Math.Min(barrier, damageInfo.damage);
            barrier -= absorbed;
            health -= damageInfo.damage - absorbed;
        }
    }

    public interface IZone
    {
        bool IsInBounds(Vector3 position);
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onServerStageBegin;

        // Host side: a stage starts.
        public void BeginServerStage()
        {
            onServerStageBegin?.Invoke(this);
        }
    }

    public static class Util
    {
        public struct GetTotalItemCountFromTeamArgs
        {
            public TeamIndex teamIndex;
            public ItemIndex itemIndex;
        }

        public static int GetTotalItemCountFromTeam(GetTotalItemCountFromTeamArgs args)
        {
            return On.RoR2.Util.CallGetTotalItemCountFromTeam(args);
        }

        internal static int VanillaGetTotalItemCountFromTeam(GetTotalItemCountFromTeamArgs args)
        {
            return TeamComponent.GetTeamMembers(args.teamIndex)
                .Sum(member => member.body && member.body.inventory ? member.body.inventory.GetItemCountTotal(args.itemIndex) : 0);
        }
    }

    public static class GlobalEventManager
    {
        public static void ProcBarrierEnemiesOnKill(DamageReport damageReport, int itemStacks, CharacterBody victimBody,
            TeamIndex attackerTeamIndex)
        {
            On.RoR2.GlobalEventManager.CallProcBarrierEnemiesOnKill(damageReport, itemStacks, victimBody, attackerTeamIndex);
        }

        // Every living body not on the killer's team gains a tenth of its health as barrier per stack.
        internal static void VanillaProcBarrierEnemiesOnKill(DamageReport damageReport, int itemStacks,
            CharacterBody victimBody, TeamIndex attackerTeamIndex)
        {
            foreach (CharacterBody body in TeamComponent.LivingBodiesNotOf(attackerTeamIndex))
            {
                body.healthComponent.barrier += body.healthComponent.fullHealth * 0.1f * itemStacks;
            }
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // Host side: fills the language's strings.
        public void SetStringByToken(string token, string value)
        {
            strings[token] = value;
        }

        public string GetLocalizedStringByToken(string token)
        {
            return On.RoR2.Language.CallGetLocalizedStringByToken(this, token);
        }

        internal string VanillaGetLocalizedStringByToken(string token)
        {
            return strings.TryGetValue(token, out string value) ? value : token;
        }
    }

    public class PickupDisplay : MonoBehaviour
    {
        private PickupIndex pickupIndex = new PickupIndex(-1);

        public List<Renderer> modelRenderers = new List<Renderer>();

        public void SetPickupIndex(PickupIndex newPickupIndex)
        {
            pickupIndex = newPickupIndex;
        }

        public PickupIndex GetPickupIndex()
        {
            return pickupIndex;
        }

        public void OnModelInstanceDiscovered(bool isNew)
        {
            On.RoR2.PickupDisplay.CallOnModelInstanceDiscovered(this, isNew);
        }

        // The host has already handed over the model's renderers, so vanilla has nothing left to do.
        internal void VanillaOnModelInstanceDiscovered(bool isNew)
        {
        }
    }

    public class FogDamageController : MonoBehaviour
    {
        private readonly Dictionary<CharacterBody, int> characterBodyToStacks = new Dictionary<CharacterBody, int>();
        private readonly List<IZone> safeZones = new List<IZone>();
        private bool incrementExponentially = false;
        private float tickPeriodSeconds = 1f;
        private float timer;

        internal TeamIndex dangerTeam;
        public float healthFractionEachSecond = 0.05f;
        public float healthFractionRampCoefficientPerSecond = 1.5f;

        public void AddSafeZone(IZone zone)
        {
            safeZones.Add(zone);
        }

        public void MyFixedUpdate(float deltaTime)
        {
            On.RoR2.FogDamageController.CallMyFixedUpdate(this, deltaTime);
        }

        // Each tick, a body that no safe zone holds gains a stack and takes damage that ramps
        // with its stacks; a body that a zone holds loses its stacks.
        internal void VanillaMyFixedUpdate(float deltaTime)
        {
            for (timer += deltaTime; timer >= tickPeriodSeconds; timer -= tickPeriodSeconds)
            {
                foreach (TeamComponent member in TeamComponent.GetTeamMembers(dangerTeam))
                {
                    CharacterBody body = member.body;
                    if (!body || !body.healthComponent)
                    {
                        continue;
                    }
                    if (safeZones.Any(zone => zone.IsInBounds(body.transform.position)))
                    {
                        characterBodyToStacks.Remove(body);
                        continue;
                    }
                    characterBodyToStacks.TryGetValue(body, out int stacks);
                    characterBodyToStacks[body] = ++stacks;
                    float ramp = incrementExponentially
                        ? Mathf.Pow(healthFractionRampCoefficientPerSecond, stacks - 1)
                        : 1f + (stacks - 1) * healthFractionRampCoefficientPerSecond * tickPeriodSeconds;
                    body.healthComponent.TakeDamage(new DamageInfo
                    {
                        damage = body.healthComponent.fullHealth * healthFractionEachSecond * ramp
                    });
                }
            }
        }
    }
}

namespace RoR2.Items
{
    public class ShareItemsWithEnemiesBehaviour : MonoBehaviour
    {
        public CharacterBody body;

        private void FixedUpdate()
        {
            On.RoR2.Items.ShareItemsWithEnemiesBehaviour.CallFixedUpdate(this);
        }

        // The Monster team's bodies get as many of each of the holder's other items as it has.
        internal void VanillaFixedUpdate()
        {
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(TeamIndex.Monster))
            {
                Inventory enemy = member.body ? member.body.inventory : null;
                if (!enemy)
                {
                    continue;
                }
                foreach (KeyValuePair<ItemIndex, int> item in body.inventory.itemStacks.ToList())
                {
                    if (item.Key != DLC4Content.Items.ShareItemsWithEnemies.itemIndex)
                    {
                        enemy.itemStacks[item.Key] = Math.Max(enemy.GetItemCountTotal(item.Key), item.Value);
                    }
                }
            }
        }
    }

    public static class OutOfTPRadiusManager
    {
        public class FogDamageControllerEntry
        {
            public FogDamageController fogDamageControllerInstance;
            public float originalHealthFractionRampCoefficientPerSecond;
        }

        private static readonly Dictionary<TeamIndex, FogDamageControllerEntry> _teamIndextoFogDamageController =
            new Dictionary<TeamIndex, FogDamageControllerEntry>();

        public static void InstantiateDamagerForTeam(IZone safeZone, TeamIndex affectedTeam, int itemCount)
        {
            On.RoR2.Items.OutOfTPRadiusManager.CallInstantiateDamagerForTeam(safeZone, affectedTeam, itemCount);
        }

        // Host side: the team's fog controller, if it has one.
        public static FogDamageController GetFogDamageController(TeamIndex team)
        {
            return _teamIndextoFogDamageController.TryGetValue(team, out FogDamageControllerEntry entry)
                ? entry.fogDamageControllerInstance
                : null;
        }

        // Makes the team's controller once, then ramps it by the team's stacks.
        internal static void VanillaInstantiateDamagerForTeam(IZone safeZone, TeamIndex affectedTeam, int itemCount)
        {
            if (!_teamIndextoFogDamageController.TryGetValue(affectedTeam, out FogDamageControllerEntry entry))
            {
                FogDamageController controller = new GameObject("FogDamageController").AddComponent<FogDamageController>();
                controller.dangerTeam = affectedTeam;
                controller.AddSafeZone(safeZone);
                entry = new FogDamageControllerEntry
                {
                    fogDamageControllerInstance = controller,
                    originalHealthFractionRampCoefficientPerSecond = controller.healthFractionRampCoefficientPerSecond
                };
                _teamIndextoFogDamageController[affectedTeam] = entry;
            }
            float original = entry.originalHealthFractionRampCoefficientPerSecond;
            entry.fogDamageControllerInstance.healthFractionRampCoefficientPerSecond = original + original % 1f * (itemCount - 1);
        }
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public HurtBox bestHurtBox;

            public void Reset()
            {
                gameObject = null;
                bestHurtBox = null;
            }
        }

        public CharacterBody body;
        public Target currentEnemy = new Target();
        public float enemyAttention;
        public float enemyAttentionDuration = 5f;

        public void ManagedFixedUpdate(float deltaTime)
        {
            On.RoR2.CharacterAI.BaseAI.CallManagedFixedUpdate(this, deltaTime);
        }

        public HurtBox FindEnemyHurtBox(float maxDistance, bool full360Vision, bool filterByLoS)
        {
            return On.RoR2.CharacterAI.BaseAI.CallFindEnemyHurtBox(this, maxDistance, full360Vision, filterByLoS);
        }

        // Attention runs down; with no living target, or none left, the AI takes the nearest enemy.
        internal void VanillaManagedFixedUpdate(float deltaTime)
        {
            enemyAttention -= deltaTime;
            HealthComponent target = currentEnemy.bestHurtBox ? currentEnemy.bestHurtBox.healthComponent : null;
            if (!target || !target.alive || enemyAttention <= 0f)
            {
                HurtBox found = FindEnemyHurtBox(float.PositiveInfinity, true, true);
                currentEnemy.gameObject = found ? found.healthComponent.gameObject : null;
                currentEnemy.bestHurtBox = found;
                enemyAttention = enemyAttentionDuration;
            }
        }

        /// <summary>
        /// full360Vision and filterByLoS are ignored in this stub, which takes the nearest living
        /// enemy in range, where the game searches within a view cone and checks line of sight.
        /// </summary>
        internal HurtBox VanillaFindEnemyHurtBox(float maxDistance, bool full360Vision, bool filterByLoS)
        {
            Vector3 from = body.transform.position;
            CharacterBody nearest = TeamComponent.LivingBodiesNotOf(body.GetComponent<TeamComponent>().teamIndex)
                .Select(enemy => (enemy, distance: Distance(from, enemy.transform.position)))
                .Where(pair => pair.distance <= maxDistance)
                .OrderBy(pair => pair.distance)
                .Select(pair => pair.enemy)
                .FirstOrDefault();
            return nearest ? nearest.mainHurtBox : null;
        }

        private static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }
    }
}
