/*
 * Reworks several hex items and recolors each hex's pickup model and icon so they can be told
 * apart. Awake binds the config, registers a buff and installs hooks, and the behavior changes
 * happen inside those hooks, mostly gated by Enabled entries read at call time. Colors flow one
 * way. Catalog callbacks build per-hex state, pickup discoveries clone materials into a cache, and
 * ApplyAllHexColors rewrites every cached material and icon. That rewrite runs whenever a setting
 * changes or when the file watcher triggers a delayed reload in Update. Patience scaling relies on
 * a static marker that is set only while a fog controller ticks.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Items;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace HexTweaks
{
    /// <summary>
    /// Both R2API modules are hard dependencies. Looking Glass is soft, so BepInEx loads this
    /// plugin after Looking Glass when it is present and still loads it when it is absent.
    /// </summary>
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency(LookingGlassGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class HexTweaksPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "elsanix.HexTweaks";
        public const string PluginName = "HexTweaks";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// How a hex's runes are drawn, both on the pickup model and in the icon. Auto defers the
        /// choice to ResolveRuneColor, which picks from the stone color's brightness.
        /// </summary>
        public enum RuneColor
        {
            Auto,
            White,
            Black
        }

        /// <summary>
        /// Per-hex color state: the config entries bound in BindHexColor plus, once loaded, the
        /// icon data that ApplyHexIcon needs to swap between the original and recolored sprites.
        /// getItem is only invoked from the catalog availability callbacks.
        /// </summary>
        private class HexColor
        {
            public string name;
            public Func<ItemDef> getItem;
            public ConfigEntry<Color> stone;
            public ConfigEntry<RuneColor> runeColor;

            // Filled in by SetupHexIcon once the icon has loaded. The recolored icon is its own
            // Sprite with its own Texture2D, built from the original's pixels.
            public ItemDef item;
            public Sprite originalIcon;
            public AssetReferenceT<Sprite> originalIconReference;
            public Sprite icon;
            /// <summary>
            /// Pixels of the original icon's sprite rect, indexed as y * width + x. RecolorIcon
            /// always starts from these, so repeated recolors never compound.
            /// </summary>
            public Color32[] originalIconPixels;
            /// <summary>
            /// One class per pixel in originalIconPixels, computed once, because the classification
            /// does not depend on the configured colors.
            /// </summary>
            public IconPixel[] iconClasses;
        }

        /// <summary>
        /// Every hex bound in Awake, in binding order. Icon loading and reapplying both iterate
        /// this list.
        /// </summary>
        private readonly List<HexColor> hexColors = new List<HexColor>();
        /// <summary>
        /// Lookup from item index to its hex, filled by IndexHexColors. Pickups of items missing
        /// here keep their vanilla materials.
        /// </summary>
        private readonly Dictionary<ItemIndex, HexColor> hexColorsByItem = new Dictionary<ItemIndex, HexColor>();
        /// <summary>
        /// Recolored clones keyed by item and shared original material. The same original used by
        /// two hexes yields two distinct clones, while repeated displays of one hex reuse a single
        /// clone.
        /// </summary>
        private readonly Dictionary<(ItemIndex, Material), RecoloredMaterial> recoloredMaterials =
            new Dictionary<(ItemIndex, Material), RecoloredMaterial>();
        /// <summary>
        /// The clones themselves, so a renderer already showing a clone is recognized and not
        /// cloned again.
        /// </summary>
        private readonly HashSet<Material> recoloredMaterialSet = new HashSet<Material>();
        /// <summary>
        /// Item indices whose materials were already logged this session. HashSet.Add returning
        /// false blocks repeats.
        /// </summary>
        private readonly HashSet<ItemIndex> loggedHexes = new HashSet<ItemIndex>();

        private ConfigEntry<bool> rainEnabled;
        private ConfigEntry<float> rainDamagePerStack;
        private ConfigEntry<float> rainDamageDealtReductionPerStack;
        private ConfigEntry<float> rainCooldownPerStack;
        private ConfigEntry<float> rainAttackSpeedReductionPerStack;
        private ConfigEntry<float> rainMoveSpeedReductionPerStack;
        private ConfigEntry<float> strifeBossDamageDealtReductionPerStack;
        private ConfigEntry<bool> patienceEnabled;
        private ConfigEntry<bool> strifeEnabled;
        private ConfigEntry<float> strifeDamagePerStack;
        private ConfigEntry<bool> ossificationEnabled;
        private ConfigEntry<float> ossificationDamageReduction;
        private ConfigEntry<float> ossificationDuration;
        private ConfigEntry<float> ossificationDurationPerStack;
        private ConfigEntry<bool> greedEnabled;
        private ConfigEntry<float> greedGoldReductionPerStack;
        private ConfigEntry<bool> mimicryEnabled;
        private ConfigEntry<bool> hexColorsEnabled;
        private ConfigEntry<bool> logHexMaterials;
        private ConfigEntry<float> stoneGlow;
        private ConfigEntry<float> runeGlow;

        /// <summary>
        /// Stone grayscale above which Auto chooses black runes. Pure yellow has a grayscale of
        /// about 0.886 and gets black runes, while a deep blue such as (0.1, 0.2, 0.9) is about
        /// 0.25 and gets white ones.
        /// </summary>
        private const float AutoRuneLuminanceThreshold = 0.45f;

        private FileSystemWatcher configWatcher;
        /// <summary>
        /// Set from the FileSystemWatcher's event thread and consumed in Update on the main thread,
        /// hence volatile. Only this flag crosses threads; the reload itself stays on the main
        /// thread.
        /// </summary>
        private volatile bool configFileChanged;
        /// <summary>
        /// Unscaled time at which a pending reload runs. A value of 0 means no reload is pending.
        /// </summary>
        private float configReloadTime;

        /// <summary>
        /// Reflection handles into private fog-damage state, each null if the name is not found. A
        /// missing controllers field skips the Patience patch and a missing stacks field leaves
        /// damage unscaled. Missing exponential or tick-period fields fall back to the linear
        /// formula and a 1 second period.
        /// </summary>
        private static readonly FieldInfo PatienceControllersField = typeof(OutOfTPRadiusManager).GetField(
            "_teamIndextoFogDamageController", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo FogStacksField = typeof(FogDamageController).GetField(
            "characterBodyToStacks", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo FogExponentialField = typeof(FogDamageController).GetField(
            "incrementExponentially", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo FogTickPeriodField = typeof(FogDamageController).GetField(
            "tickPeriodSeconds", BindingFlags.NonPublic | BindingFlags.Instance);

        // Which player spawned each of Hex of Mimicry's minions. The minion's AI is forced
        // to target that player on every BaseAI tick.
        private static readonly Dictionary<BaseAI, CharacterMaster> mimicOwners =
            new Dictionary<BaseAI, CharacterMaster>();

        // Set while a Hex of Patience fog controller ticks, so its damage can be rescaled
        // in HealthComponent_TakeDamageProcess.
        private static HolderOnlyMarker tickingHolderOnlyMarker;

        /// <summary>
        /// Property IDs cached once so the per-material Set calls skip string lookups.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmColorId = Shader.PropertyToID("_EmColor");
        private static readonly int EmTexId = Shader.PropertyToID("_EmTex");
        private static readonly int EmPowerId = Shader.PropertyToID("_EmPower");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Grey rather than white albedo for white runes. The emission, scaled by White Rune Glow,
        /// supplies the bright look.
        /// </summary>
        private static readonly Color WhiteRuneAlbedo = new Color(0.45f, 0.45f, 0.45f);

        // Cached per item and original material so repeated pickup-model discoveries share
        // materials instead of cloning a fresh one for every hex pickup ever spawned.
        private class RecoloredMaterial
        {
            public Material material;
            /// <summary>
            /// The untouched source. ApplyHexColor recopies from it on every reapply.
            /// </summary>
            public Material original;
            public HexColor hex;
            /// <summary>
            /// Chosen once at clone time by whether the material name contains "Rune"
            /// (case-sensitive). It decides which recolor rule ApplyHexColor uses.
            /// </summary>
            public bool isRunes;
        }
        /// <summary>
        /// Buff used by the Ossification rework. It is static because TakeDamageProcess and the
        /// other hooks read it, and its icon is set later by LoadOssificationIcon or ApplyHexIcon.
        /// </summary>
        private static BuffDef ossificationBuff;
        private const string LookingGlassGuid = "droppod.lookingglass";

        /// <summary>
        /// Binds every setting, registers the catalog callbacks and installs all hooks. Item defs
        /// are only read inside the getItem lambdas and the availability callbacks, which run
        /// later.
        /// </summary>
        private void Awake()
        {
            rainEnabled = Config.Bind("Hex of Rain", "Enabled", true,
                "Hex of Rain no longer raises the run's difficulty. Instead, the holder gets weaker in every way.");
            rainDamagePerStack = Config.Bind("Hex of Rain", "Damage Taken Per Stack", 0.15f,
                "Extra damage taken by the holder per stack. 0.15 = +15% per stack.");
            rainDamageDealtReductionPerStack = Config.Bind("Hex of Rain", "Damage Dealt Reduction Per Stack", 0.2f,
                "Holder's damage reduction per stack, applied multiplicatively. " +
                "0.2 = 20% less damage with 1 stack, 36% less with 2.");
            rainCooldownPerStack = Config.Bind("Hex of Rain", "Cooldown Increase Per Stack", 0.15f,
                "Holder's skill cooldowns are longer by this much per stack. 0.15 = +15% per stack.");
            rainAttackSpeedReductionPerStack = Config.Bind("Hex of Rain", "Attack Speed Reduction Per Stack", 0.1f,
                "Holder's attack speed reduction per stack. Works like other slows: " +
                "0.1 per stack divides attack speed by 1.1, 1.2, ...");
            rainMoveSpeedReductionPerStack = Config.Bind("Hex of Rain", "Move Speed Reduction Per Stack", 0.1f,
                "Holder's movement speed reduction per stack. Works like other slows: " +
                "0.1 per stack divides movement speed by 1.1, 1.2, ...");
            patienceEnabled = Config.Bind("Hex of Patience", "Enabled", true,
                "Hex of Patience only hurts the players holding it, and each holder's damage ramps with their own stacks only.");
            strifeEnabled = Config.Bind("Hex of Strife", "Enabled", true,
                "Hex of Strife no longer adds Shrine of the Mountain effects to the teleporter. Instead, bosses deal more damage to the holder.");
            strifeDamagePerStack = Config.Bind("Hex of Strife", "Boss Damage Taken Per Stack", 0.3f,
                "Extra damage the holder takes from bosses per stack. 0.3 = +30% per stack.");
            strifeBossDamageDealtReductionPerStack = Config.Bind("Hex of Strife", "Boss Damage Dealt Reduction Per Stack", 0.2f,
                "Holder deals less damage to bosses per stack, applied multiplicatively. " +
                "0.2 = 20% less with 1 stack, 36% less with 2.");
            ossificationEnabled = Config.Bind("Hex of Ossification", "Enabled", true,
                "Hex of Ossification no longer gives enemies barrier. Instead, after the holder kills an enemy, the holder deals less damage for a few seconds.");
            ossificationDamageReduction = Config.Bind("Hex of Ossification", "Damage Reduction", 0.3f,
                "How much less damage the holder deals after a kill. 0.3 = 30% less.");
            ossificationDuration = Config.Bind("Hex of Ossification", "Duration", 5f,
                "Seconds the reduction lasts after a kill, with 1 stack.");
            ossificationDurationPerStack = Config.Bind("Hex of Ossification", "Duration Per Extra Stack", 2f,
                "Extra seconds per additional stack.");
            greedEnabled = Config.Bind("Hex of Greed", "Enabled", true,
                "Hex of Greed no longer gives your items to enemies. Instead, the holder earns less gold.");
            greedGoldReductionPerStack = Config.Bind("Hex of Greed", "Gold Reduction Per Stack", 0.25f,
                "Gold reduction per stack, applied multiplicatively. " +
                "0.25 = 25% less gold with 1 stack, 44% less with 2.");
            mimicryEnabled = Config.Bind("Hex of Mimicry", "Enabled", true,
                "Mimics spawned by Hex of Mimicry only target the player who spawned them.");

            hexColorsEnabled = Config.Bind("Hex Colors", "Enabled", true,
                "Recolors each hex pickup's stone and runes so they can be told apart.");
            stoneGlow = Config.Bind("Hex Colors", "Stone Glow", 4.5f,
                "How strongly the stone glows in its own color. The glow scales with the stone color's brightness, so darker colors glow less. 0 = no glow, tint only.");
            runeGlow = Config.Bind("Hex Colors", "White Rune Glow", 1.5f,
                "Glow strength of white runes. Raise it if the runes are hard to see against the stone.");
            logHexMaterials = Config.Bind("Hex Colors", "Log Materials", false,
                "Logs each hex pickup's renderers and material properties once per session. Debug aid.");

            // Each hex's color entries go into the same config section as its behavior settings,
            // so Hex of Rain's colors sit beside its Enabled entry.
            BindHexColor("Hex of Patience", () => DLC4Content.Items.OutOfTPRadius, "#E02020");
            BindHexColor("Hex of Pain", () => DLC4Content.Items.HexCurse, "#6A0F1A");
            BindHexColor("Hex of Rain", () => DLC4Content.Items.IncreasedDifficulty, "#2040E0");
            BindHexColor("Hex of Acceleration", () => DLC4Content.Items.SlipperyGround, "#20B0C0");
            BindHexColor("Hex of Strife", () => DLC4Content.Items.HexMountain, "#7A20D8");
            BindHexColor("Hex of Leaping", () => DLC4Content.Items.WeakAssHamstring, "#609A00");
            BindHexColor("Hex of Ossification", () => DLC4Content.Items.BarrierEnemiesOnKill, "#D0D0D0");
            BindHexColor("Hex of Loss", () => DLC4Content.Items.RoamingItemDisable, "#707070");
            BindHexColor("Hex of Greed", () => DLC4Content.Items.ShareItemsWithEnemies, "#FFCC00");
            BindHexColor("Hex of Misfortune", () => DLC4Content.Items.RandomDebuffOnInteract, "#FF6000");
            BindHexColor("Hex of Mimicry", () => DLC4Content.Items.Mimicry, "#20A030");
            BindHexColor("Hex of Famine", () => DLC4Content.Items.LowerHealing, "#D010D0");
            BindHexColor("Hex of Haunting", () => DLC4Content.Items.HexHaunting, "#FF60B0");
            BindHexColor("Hex of Blindness", () => DLC4Content.Items.Blindness, "#1A1A1A");
            // Indexes the hexes by item index once the item catalog has assigned the indices.
            ItemCatalog.availability.CallWhenAvailable(IndexHexColors);
            // Icons are recolored once the pickup catalog exists.
            PickupCatalog.availability.CallWhenAvailable(LoadHexIcons);

            // Looking Glass is optional: its registration is only called when it is loaded,
            // so the plugin still works without it.
            if (Chainloader.PluginInfos.ContainsKey(LookingGlassGuid))
            {
                PickupCatalog.availability.CallWhenAvailable(RegisterLookingGlassStats);
            }

            On.RoR2.PickupDisplay.OnModelInstanceDiscovered += PickupDisplay_OnModelInstanceDiscovered;
            // Any in-game setting change reapplies all colors. The behavior hooks read their
            // entries live, so they need no reapply.
            Config.SettingChanged += (_, __) => ApplyAllHexColors();
            WatchConfigFile();

            // Rain and Strife reworks: hide the team-wide counts of these items and add per-holder
            // stat and damage changes instead.
            On.RoR2.Util.GetTotalItemCountFromTeam += Util_GetTotalItemCountFromTeam;
            RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
            On.RoR2.GlobalEventManager.ProcBarrierEnemiesOnKill += GlobalEventManager_ProcBarrierEnemiesOnKill;
            On.RoR2.Items.ShareItemsWithEnemiesBehaviour.FixedUpdate += ShareItemsWithEnemiesBehaviour_FixedUpdate;
            On.RoR2.CharacterMaster.GiveMoney_uint_bool += CharacterMaster_GiveMoney;
            // Mimicry: AddDeployable records each mimic's owner, and the two BaseAI hooks then pin
            // that mimic on its owner.
            On.RoR2.CharacterMaster.AddDeployable += CharacterMaster_AddDeployable;
            On.RoR2.CharacterAI.BaseAI.ManagedFixedUpdate += BaseAI_ManagedFixedUpdate;
            On.RoR2.CharacterAI.BaseAI.FindEnemyHurtBox += BaseAI_FindEnemyHurtBox;
            // Owners are cleared at each server stage start, so AI references do not carry over
            // between stages.
            Stage.onServerStageBegin += _ => mimicOwners.Clear();
            // Buff definition for Ossification, registered through R2API from Awake. It is
            // non-stacking and marked as a debuff.
            ossificationBuff = ScriptableObject.CreateInstance<BuffDef>();
            ossificationBuff.name = "bdHexTweaksOssification";
            ossificationBuff.buffColor = new Color(0.85f, 0.82f, 0.7f);
            ossificationBuff.canStack = false;
            ossificationBuff.isDebuff = true;
            R2API.ContentAddition.AddBuffDef(ossificationBuff);

            // The buff's icon comes from the item def, so it is loaded after the item catalog is
            // ready.
            ItemCatalog.availability.CallWhenAvailable(LoadOssificationIcon);
            // The damage hook and the two fog hooks together implement Patience. The marker added
            // when a damager is created is read while that fog controller ticks.
            On.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;
            On.RoR2.Items.OutOfTPRadiusManager.InstantiateDamagerForTeam += OutOfTPRadiusManager_InstantiateDamagerForTeam;
            On.RoR2.FogDamageController.MyFixedUpdate += FogDamageController_MyFixedUpdate;
            On.RoR2.Language.GetLocalizedStringByToken += Language_GetLocalizedStringByToken;
        }

        /// <summary>
        /// Rain's stat penalties. The cooldown and slow terms grow linearly with stacks, while
        /// dealt damage is multiplied by (1 - reduction)^count. With defaults and 2 stacks, that is
        /// +30% cooldown, attack speed divided by 1.2 and damage times 0.64. Clamp01 bounds the
        /// factor, so a reduction above 1 zeroes damage and a negative one has no effect.
        /// </summary>
        private void RecalculateStatsAPI_GetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!rainEnabled.Value || !body.inventory || !DLC4Content.Items.IncreasedDifficulty)
            {
                return;
            }
            int count = body.inventory.GetItemCountTotal(DLC4Content.Items.IncreasedDifficulty.itemIndex);
            if (count <= 0)
            {
                return;
            }
            args.allSkills.cooldownMultAdd += rainCooldownPerStack.Value * count;
            args.attackSpeedReductionMultAdd += rainAttackSpeedReductionPerStack.Value * count;
            args.moveSpeedReductionMultAdd += rainMoveSpeedReductionPerStack.Value * count;
            args.damageTotalMult *=
                Mathf.Pow(Mathf.Clamp01(1f - rainDamageDealtReductionPerStack.Value), count);
        }

        /// <summary>
        /// Gives the Ossification buff the item's icon. It uses an addressable load when the item
        /// has a valid icon reference, and otherwise the already-loaded pickupIconSprite. The async
        /// result is applied only if no icon is set yet, so an icon already set by ApplyHexIcon is
        /// not overwritten.
        /// </summary>
        private void LoadOssificationIcon()
        {
            ItemDef def = DLC4Content.Items.BarrierEnemiesOnKill;
            if (!def)
            {
                Logger.LogWarning("Hex of Ossification item not found; buff will have no icon.");
                return;
            }

            AssetReferenceT<Sprite> reference = def.GetIconReference();
            if (reference != null && reference.RuntimeKeyIsValid())
            {
                AsyncOperationHandle<Sprite> op = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey);
                op.Completed += handle =>
                {
                    if (handle.Status == AsyncOperationStatus.Succeeded && !ossificationBuff.iconSprite)
                    {
                        ossificationBuff.iconSprite = handle.Result;
                    }
                };
            }
            else
            {
                // Fall back to the item's already-loaded pickup icon.
                ossificationBuff.iconSprite = def.pickupIconSprite;
            }
        }

        /// <summary>
        /// Reports zero Rain or Strife whenever that rework is on, so any code summing these items
        /// across a team sees none. All other items pass through to the original.
        /// </summary>
        private int Util_GetTotalItemCountFromTeam(On.RoR2.Util.orig_GetTotalItemCountFromTeam orig, Util.GetTotalItemCountFromTeamArgs args)
        {
            if (rainEnabled.Value && DLC4Content.Items.IncreasedDifficulty && args.itemIndex == DLC4Content.Items.IncreasedDifficulty.itemIndex)
            {
                return 0;
            }
            if (strifeEnabled.Value && DLC4Content.Items.HexMountain && args.itemIndex == DLC4Content.Items.HexMountain.itemIndex)
            {
                return 0;
            }
            return orig(args);
        }

        /// <summary>
        /// When the rework is on, the vanilla handler is never called, so no barrier is granted.
        /// Instead the killer gets the buff for Duration plus Duration Per Extra Stack for each
        /// stack beyond the first. With defaults, 3 stacks give 5 + 2 * 2 = 9 seconds.
        /// </summary>
        private void GlobalEventManager_ProcBarrierEnemiesOnKill(On.RoR2.GlobalEventManager.orig_ProcBarrierEnemiesOnKill orig, DamageReport damageReport, int itemStacks, CharacterBody victimBody, TeamIndex attackerTeamIndex)
        {
            if (!ossificationEnabled.Value)
            {
                orig(damageReport, itemStacks, victimBody, attackerTeamIndex);
                return;
            }

            CharacterBody perpetrator = damageReport.attackerBody;
            if (perpetrator && ossificationBuff)
            {
                float seconds = ossificationDuration.Value + ossificationDurationPerStack.Value * (itemStacks - 1);
                // Clearing first makes each kill restart the timer at the new length instead of
                // leaving an older timed copy running.
                perpetrator.ClearTimedBuffs(ossificationBuff);
                perpetrator.AddTimedBuff(ossificationBuff, seconds);
            }
        }

        /// <summary>
        /// With Greed's rework on, the vanilla update never runs, so the item-sharing behaviour
        /// does nothing. Otherwise it runs unchanged.
        /// </summary>
        private void ShareItemsWithEnemiesBehaviour_FixedUpdate(On.RoR2.Items.ShareItemsWithEnemiesBehaviour.orig_FixedUpdate orig, ShareItemsWithEnemiesBehaviour self)
        {
            if (!greedEnabled.Value)
            {
                orig(self);
            }
        }

        /// <summary>
        /// Scales gold before the original runs by (1 - reduction)^stacks, rounded to the nearest
        /// whole amount. For example, 100 gold with 2 stacks at 0.25 keeps 0.5625, so 56 is passed
        /// on. A reduction of 1 or more passes on 0.
        /// </summary>
        private void CharacterMaster_GiveMoney(On.RoR2.CharacterMaster.orig_GiveMoney_uint_bool orig, CharacterMaster self, uint amount, bool bypassStatManager)
        {
            if (greedEnabled.Value && self.inventory && DLC4Content.Items.ShareItemsWithEnemies)
            {
                int stacks = self.inventory.GetItemCountEffective(DLC4Content.Items.ShareItemsWithEnemies);
                if (stacks > 0)
                {
                    float keptShare = Mathf.Pow(Mathf.Clamp01(1f - greedGoldReductionPerStack.Value), stacks);
                    amount = (uint)Mathf.RoundToInt(amount * keptShare);
                }
            }
            orig(self, amount, bypassStatManager);
        }

        /// <summary>
        /// Runs the original first so the deployable is registered. Then, for Mimicry minions only,
        /// it maps the minion master's BaseAI to the master that received the minion. A later
        /// registration for the same AI overwrites the owner.
        /// </summary>
        private void CharacterMaster_AddDeployable(On.RoR2.CharacterMaster.orig_AddDeployable orig, CharacterMaster self, Deployable deployable, DeployableSlot slot)
        {
            orig(self, deployable, slot);
            if (!mimicryEnabled.Value || slot != DeployableSlot.HexMimic || !deployable)
            {
                return;
            }

            CharacterBody body = deployable.GetComponent<CharacterBody>();
            // The AI component is taken from the body's master object, not from the body.
            BaseAI ai = body && body.master ? body.master.GetComponent<BaseAI>() : null;
            if (ai)
            {
                mimicOwners[ai] = self;
            }
        }

        /// <summary>
        /// Runs before the original update so the original acts on the forced target. While the
        /// owner is alive, the mimic targets the owner's body with attention of at least 1. Once
        /// the owner is dead or gone, the target is cleared, and FindEnemyHurtBox then returns
        /// null, so no replacement is found.
        /// </summary>
        private void BaseAI_ManagedFixedUpdate(On.RoR2.CharacterAI.BaseAI.orig_ManagedFixedUpdate orig, BaseAI self, float deltaTime)
        {
            if (mimicOwners.TryGetValue(self, out CharacterMaster owner))
            {
                CharacterBody ownerBody = owner ? owner.GetBody() : null;
                if (ownerBody && ownerBody.healthComponent && ownerBody.healthComponent.alive)
                {
                    // Force the target back to the owner, resetting only when the target
                    // actually changes.
                    if (self.currentEnemy.gameObject != ownerBody.gameObject)
                    {
                        self.currentEnemy.Reset();
                        self.currentEnemy.gameObject = ownerBody.gameObject;
                        self.currentEnemy.bestHurtBox = ownerBody.mainHurtBox;
                    }
                    // Max keeps any higher attention the AI already has while raising it to at
                    // least 1 going into the original tick.
                    self.enemyAttention = Mathf.Max(self.enemyAttention, 1f);
                }
                else if (self.currentEnemy.gameObject)
                {
                    // Owner died or left: drop the target.
                    self.currentEnemy.Reset();
                }
            }
            orig(self, deltaTime);
        }

        /// <summary>
        /// For a mapped mimic, the original search is skipped entirely. It returns the owner's main
        /// hurt box while the owner lives and null otherwise, so no other enemy can be picked.
        /// </summary>
        private HurtBox BaseAI_FindEnemyHurtBox(On.RoR2.CharacterAI.BaseAI.orig_FindEnemyHurtBox orig, BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS)
        {
            if (mimicOwners.TryGetValue(self, out CharacterMaster owner))
            {
                CharacterBody ownerBody = owner ? owner.GetBody() : null;
                return ownerBody && ownerBody.healthComponent && ownerBody.healthComponent.alive ? ownerBody.mainHurtBox : null;
            }
            return orig(self, maxDistance, full360Vision, filterByLoS);
        }

        /// <summary>
        /// Applies every damage-side rework in sequence before the original, each as a multiplier
        /// on damageInfo.damage, so they compound. With defaults, a holder with 2 Rain stacks and 1
        /// Strife stack hit by a boss takes 1.3 * 1.3 = 1.69 times the damage. Strife works both
        /// ways: it raises boss damage to holders and lowers holders' damage to bosses.
        /// </summary>
        private void HealthComponent_TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Only set during a Patience fog tick. It rescales that fog damage so a holder's ramp
            // follows their own stacks.
            if (tickingHolderOnlyMarker && self.body)
            {
                damageInfo.damage *= GetOwnStacksPatienceMultiplier(tickingHolderOnlyMarker, self.body);
            }

            Inventory holderInventory = self.body ? self.body.inventory : null;
            if (rainEnabled.Value && holderInventory && DLC4Content.Items.IncreasedDifficulty)
            {
                int rainCount = holderInventory.GetItemCountTotal(DLC4Content.Items.IncreasedDifficulty.itemIndex);
                if (rainCount > 0)
                {
                    // Rain adds linearly, so 2 stacks at 0.15 take 1.3 times the damage.
                    damageInfo.damage *= 1f + rainDamagePerStack.Value * rainCount;
                }
            }
            // The attacker's body is read from its game object. Damage without an attacker skips
            // the Strife and Ossification branches.
            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (strifeEnabled.Value && holderInventory && attacker && attacker.isBoss && DLC4Content.Items.HexMountain)
            {
                int strifeCount = holderInventory.GetItemCountEffective(DLC4Content.Items.HexMountain);
                if (strifeCount > 0)
                {
                    damageInfo.damage *= 1f + strifeDamagePerStack.Value * strifeCount;
                }
            }

            // This boss-side branch reads the attacker's Strife count, not the victim's. For
            // example, 2 stacks at 0.2 leave 0.8^2 = 0.64 of the damage.
            if (strifeEnabled.Value && self.body && self.body.isBoss && attacker && attacker.inventory && DLC4Content.Items.HexMountain)
            {
                int reductionCount = attacker.inventory.GetItemCountEffective(DLC4Content.Items.HexMountain);
                if (reductionCount > 0)
                {
                    damageInfo.damage *= Mathf.Pow(Mathf.Clamp01(1f - strifeBossDamageDealtReductionPerStack.Value), reductionCount);
                }
            }
            // Ossification cuts the buffed attacker's damage by a flat fraction regardless of
            // stacks, so 0.3 leaves 70%.
            if (ossificationEnabled.Value && attacker && ossificationBuff && attacker.HasBuff(ossificationBuff))
            {
                damageInfo.damage *= Mathf.Clamp01(1f - ossificationDamageReduction.Value);
            }
            orig(self, damageInfo);
        }

        /// <summary>
        /// After the original creates the team's fog damager, reaches its private per-team record
        /// by reflection to get the controller and the ramp coefficient saved there. The controller
        /// then gets a HolderOnlyMarker holding that ramp, plus a safe zone that shelters team
        /// members without the item. Any missing field ends the patch early.
        /// </summary>
        private void OutOfTPRadiusManager_InstantiateDamagerForTeam(On.RoR2.Items.OutOfTPRadiusManager.orig_InstantiateDamagerForTeam orig, IZone safeZone, TeamIndex affectedTeam, int itemCount)
        {
            orig(safeZone, affectedTeam, itemCount);
            if (!patienceEnabled.Value || PatienceControllersField == null)
            {
                return;
            }
            if (!(PatienceControllersField.GetValue(null) is System.Collections.IDictionary controllers) || !controllers.Contains(affectedTeam))
            {
                return;
            }
            object entry = controllers[affectedTeam];
            FogDamageController controller = entry.GetType().GetField("fogDamageControllerInstance")?.GetValue(entry) as FogDamageController;
            // Both the float pattern and the marker check must pass. A controller that already
            // carries a marker was patched by an earlier call, so it never gets a second safe
            // zone.
            if (!(entry.GetType().GetField("originalHealthFractionRampCoefficientPerSecond")?.GetValue(entry) is float original) ||
                !controller || controller.GetComponent<HolderOnlyMarker>())
            {
                return;
            }
            HolderOnlyMarker marker = controller.gameObject.AddComponent<HolderOnlyMarker>();
            marker.controller = controller;
            marker.originalRamp = original;
            controller.AddSafeZone(new NonHolderSafeZone(affectedTeam));
        }

        /// <summary>
        /// Publishes this controller's marker, or null, for the length of its tick, so damage dealt
        /// synchronously inside the tick can be rescaled. The finally block clears it even if the
        /// tick throws, so damage outside a tick is not rescaled.
        /// </summary>
        private void FogDamageController_MyFixedUpdate(On.RoR2.FogDamageController.orig_MyFixedUpdate orig, FogDamageController self, float deltaTime)
        {
            tickingHolderOnlyMarker = self.GetComponent<HolderOnlyMarker>();
            try
            {
                orig(self, deltaTime);
            }
            finally
            {
                tickingHolderOnlyMarker = null;
            }
        }

        /// <summary>
        /// Returns the factor that turns fog damage computed with the controller's current ramp
        /// into damage following the holder's own stack count. expected is the saved ramp plus its
        /// fractional part once per extra stack: a saved 1.25 with 3 stacks gives 1.25 + 0.25 * 2 =
        /// 1.75. Missing data, no Patience stacks, one or fewer tracked fog stacks, or a ramp
        /// already equal to expected all give 1.
        /// </summary>
        private static float GetOwnStacksPatienceMultiplier(HolderOnlyMarker marker, CharacterBody body)
        {
            FogDamageController controller = marker.controller;
            if (!controller || !body.inventory ||
                !(FogStacksField?.GetValue(controller) is Dictionary<CharacterBody, int> allStacks) ||
                !allStacks.TryGetValue(body, out int visibleStacks))
            {
                return 1f;
            }

            int count = body.inventory.GetItemCountEffective(DLC4Content.Items.OutOfTPRadius);
            if (count <= 0)
            {
                return 1f;
            }
            float patched = controller.healthFractionRampCoefficientPerSecond;
            float expected = marker.originalRamp + (marker.originalRamp % 1f) * (count - 1);
            // Only the stacks after the first enter the two formulas below. With a single stack,
            // there is nothing to rescale.
            int unpatchedStacks = visibleStacks - 1;
            if (unpatchedStacks <= 0 || Mathf.Approximately(patched, expected))
            {
                return 1f;
            }

            bool exponential = FogExponentialField != null && (bool)FogExponentialField.GetValue(controller);
            if (exponential)
            {
                // Exponential ramp: the ratio of the two per-stack factors raised to the stack
                // count. Expected 1.75, current 2.5 and 2 extra stacks give 0.7^2 = 0.49.
                return Mathf.Pow(expected / patched, unpatchedStacks);
            }

            // Linear ramp: the ratio of the two linear sums, with a 1 second period if the field
            // cannot be read. The same numbers with a 1 second period give (1 + 3.5) / (1 + 5) =
            // 0.75.
            float tickPeriod = FogTickPeriodField != null ? (float)FogTickPeriodField.GetValue(controller) : 1f;
            return (1f + unpatchedStacks * expected * tickPeriod) / (1f + unpatchedStacks * patched * tickPeriod);
        }

        /// <summary>
        /// Swaps or extends item text for each reworked hex while its rework is on. A disabled
        /// rework breaks out of the switch and returns the game's own string. Text is rebuilt on
        /// every lookup, so descriptions follow live config values.
        /// </summary>
        private string Language_GetLocalizedStringByToken(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            switch (token)
            {
                case "ITEM_OUTOFTPRADIUS_DESC":
                    if (!patienceEnabled.Value)
                    {
                        break;
                    }
                    // Strips the note about allies, because with the rework only holders are hurt.
                    // Trim removes whitespace left at the ends.
                    return orig(self, token)
                        .Replace("\n<style=cHumanObjective>This effect applies to your allies as well</style>.", "")
                        .Trim();
                case "ITEM_HEXMOUNTAIN_PICKUP":
                    if (!strifeEnabled.Value)
                    {
                        break;
                    }
                    return "Bosses <style=cDeath>hit you harder</style> and <style=cDeath>resist your attacks</style>.";
                case "ITEM_INCREASEDDIFFICULTY_PICKUP":
                    if (!rainEnabled.Value)
                    {
                        break;
                    }
                    return "Petrichor V <style=cDeath>weighs you down</style>.";
                case "ITEM_INCREASEDDIFFICULTY_DESC":
                    if (!rainEnabled.Value)
                    {
                        break;
                    }
                    // Each percentage shown is the per-stack value, so 0.15 renders as 15%.
                    return "You take <style=cDeath>" + Pct(rainDamagePerStack.Value) + "</style> more damage, "
                        + "deal <style=cDeath>" + Pct(rainDamageDealtReductionPerStack.Value) + "</style> less damage, "
                        + "have <style=cDeath>" + Pct(rainCooldownPerStack.Value) + "</style> longer skill cooldowns, "
                        + "<style=cDeath>" + Pct(rainAttackSpeedReductionPerStack.Value) + "</style> lower attack speed, and "
                        + "<style=cDeath>" + Pct(rainMoveSpeedReductionPerStack.Value) + "</style> lower movement speed "
                        + "<style=cStack>(all increase per stack)</style>.";
                case "ITEM_OUTOFTPRADIUS_PICKUP":
                    if (!patienceEnabled.Value)
                    {
                        break;
                    }
                    return "Standing outside of the Teleporter's radius <style=cDeath>hurts</style> you.";
                case "ITEM_HEXMOUNTAIN_DESC":
                    if (!strifeEnabled.Value)
                    {
                        break;
                    }
                    string strifePct = Pct(strifeDamagePerStack.Value);
                    string bossDealtReductionPct = Pct(strifeBossDamageDealtReductionPerStack.Value);
                    return "You take <style=cDeath>" + strifePct + "</style> <style=cStack>(+" + strifePct + " per stack)</style> "
                        + "more damage from <style=cDeath>bosses</style>, and deal <style=cDeath>" + bossDealtReductionPct + "</style> "
                        + "<style=cStack>(+" + bossDealtReductionPct + " per stack)</style> less damage to them.";
                case "ITEM_BARRIERENEMIES_PICKUP":
                    if (!ossificationEnabled.Value)
                    {
                        break;
                    }
                    return "After killing an enemy, you <style=cDeath>deal less damage</style> for a short time.";
                case "ITEM_BARRIERENEMIES_DESC":
                    if (!ossificationEnabled.Value)
                    {
                        break;
                    }
                    // The 0.# format shows at most one decimal, so 5 renders as 5s and 2.5 as
                    // 2.5s.
                    return string.Format(
                        "After killing an enemy, you deal <style=cDeath>{0}</style> less damage for " +
                        "<style=cIsUtility>{1:0.#}s</style> <style=cStack>(+{2:0.#}s per stack)</style>.",
                        Pct(ossificationDamageReduction.Value), ossificationDuration.Value,
                        ossificationDurationPerStack.Value);
                case "ITEM_SHAREITEMS_PICKUP":
                    if (!greedEnabled.Value)
                    {
                        break;
                    }
                    return "You <style=cDeath>earn less gold</style>.";
                case "ITEM_SHAREITEMS_DESC":
                    if (!greedEnabled.Value)
                    {
                        break;
                    }
                    string goldPct = Pct(greedGoldReductionPerStack.Value);
                    return "You earn <style=cDeath>" + goldPct + "</style> <style=cStack>(+" + goldPct + " per stack, multiplicative)</style> less gold.";
                case "ITEM_MIMICRY_PICKUP":
                    if (!mimicryEnabled.Value)
                    {
                        break;
                    }
                    // Mimicry keeps the game's text and appends a sentence; the description case
                    // below does the same.
                    return orig(self, token) + " It only hunts <style=cDeath>you</style>.";
                case "ITEM_MIMICRY_DESC":
                    if (mimicryEnabled.Value)
                    {
                        return orig(self, token) + " The Mimic only targets <style=cDeath>you</style>.";
                    }
                    break;
            }
            return orig(self, token);
        }

        /// <summary>
        /// Converts a fraction to a whole percent with rounding, so 0.333 gives 33% and a negative
        /// value keeps its sign.
        /// </summary>
        private static string Pct(float value)
        {
            return Mathf.RoundToInt(value * 100f) + "%";
        }

        /// <summary>
        /// Registers one hex: parses its default stone color and binds Stone Color and Rune Color
        /// into the hex's own section.
        /// </summary>
        private void BindHexColor(string section, Func<ItemDef> getItem, string stoneHex)
        {
            ColorUtility.TryParseHtmlString(stoneHex, out Color defaultStone);
            hexColors.Add(new HexColor
            {
                name = section,
                getItem = getItem,
                stone = Config.Bind(section, "Stone Color", defaultStone,
                    "Stone tint and glow color. Each hex has its own hue so they can be told apart from a distance."),
                runeColor = Config.Bind(section, "Rune Color", RuneColor.Auto,
                    "Auto picks black runes on light stones and white runes on dark ones.")
            });
        }

        /// <summary>
        /// Runs once the item catalog is available and fills hexColorsByItem. A hex whose item is
        /// missing or unindexed is logged and left out, so its pickup models stay vanilla.
        /// </summary>
        private void IndexHexColors()
        {
            foreach (HexColor hex in hexColors)
            {
                ItemDef item = hex.getItem();
                if (item && item.itemIndex != ItemIndex.None)
                {
                    hexColorsByItem[item.itemIndex] = hex;
                }
                else
                {
                    Logger.LogWarning(hex.name + " item not found; it won't be recolored.");
                }
            }
        }

        /// <summary>
        /// After the original builds the model, replaces every material slot of mesh and skinned
        /// mesh renderers with the hex's cached clone. sharedMaterials is read as an array, edited
        /// and assigned back, because editing the returned array alone does not change the
        /// renderer. Non-hex pickups and empty renderer lists return untouched.
        /// </summary>
        private void PickupDisplay_OnModelInstanceDiscovered(On.RoR2.PickupDisplay.orig_OnModelInstanceDiscovered orig, PickupDisplay self, bool isNew)
        {
            orig(self, isNew);

            List<Renderer> renderers = self.modelRenderers;
            if (renderers == null || renderers.Count == 0)
            {
                return;
            }

            PickupDef pickup = PickupCatalog.GetPickupDef(self.GetPickupIndex());
            if (pickup == null || !hexColorsByItem.TryGetValue(pickup.itemIndex, out HexColor hex))
            {
                return;
            }

            // Logging happens at most once per hex item per session, and only while Log Materials
            // is on.
            if (logHexMaterials.Value && loggedHexes.Add(pickup.itemIndex))
            {
                LogHexMaterials(hex.name, renderers);
            }

            foreach (Renderer renderer in renderers)
            {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        // Empty slots stay empty.
                        if (materials[i])
                        {
                            materials[i] = GetRecoloredMaterial(pickup.itemIndex, hex, materials[i]);
                        }
                    }
                    renderer.sharedMaterials = materials;
                }
            }
        }

        /// <summary>
        /// Returns the clone for this item and original, creating and coloring it on first request.
        /// Without the clone check below, a renderer discovered twice would get a clone of a clone,
        /// which ApplyHexColor would then reset from that clone rather than from the vanilla
        /// material.
        /// </summary>
        private Material GetRecoloredMaterial(ItemIndex itemIndex, HexColor hex, Material original)
        {
            if (!recoloredMaterials.TryGetValue((itemIndex, original), out RecoloredMaterial entry))
            {
                // Materials that are already recolored copies are kept as they are.
                if (recoloredMaterialSet.Contains(original))
                {
                    return original;
                }
                entry = new RecoloredMaterial
                {
                    material = new Material(original) { name = original.name + " (" + hex.name + ")" },
                    original = original,
                    hex = hex,
                    isRunes = original.name.Contains("Rune")
                };
                ApplyHexColor(entry);
                recoloredMaterials[(itemIndex, original)] = entry;
                recoloredMaterialSet.Add(entry.material);
            }
            return entry.material;
        }

        /// <summary>
        /// Rewrites one clone from the current settings. Runes get grey albedo with white emission
        /// at White Rune Glow, or black albedo with black emission. Stone takes the stone color as
        /// its tint and, with Stone Glow above 0, emits its own main texture in that color. For
        /// example, a stone of (0.5, 0.5, 0.5) at 4.5 emits 2.25 per channel, while darker stones
        /// emit less.
        /// </summary>
        private void ApplyHexColor(RecoloredMaterial entry)
        {
            Material material = entry.material;
            if (!material || !entry.original)
            {
                return;
            }

            // Re-copy from the untouched original first so toggling the config off always
            // restores vanilla values.
            material.CopyPropertiesFromMaterial(entry.original);
            // With colors off, the clone now matches the original, so renderers keep showing
            // clones that look vanilla.
            if (!hexColorsEnabled.Value)
            {
                return;
            }

            if (entry.isRunes)
            {
                if (ResolveRuneColor(entry.hex) == RuneColor.White)
                {
                    material.SetColor(ColorId, WhiteRuneAlbedo);
                    material.SetColor(EmColorId, Color.white * runeGlow.Value);
                }
                else
                {
                    material.SetColor(ColorId, Color.black);
                    material.SetColor(EmColorId, Color.black);
                }
                return;
            }

            // Tint the stone and, if enabled, let it glow in its own color using its main
            // texture as the emission map.
            material.SetColor(ColorId, entry.hex.stone.Value);
            // At 0 only the tint changes, and the emission values copied from the original stay.
            if (stoneGlow.Value > 0f)
            {
                material.SetTexture(EmTexId, entry.original.GetTexture(MainTexId));
                material.SetColor(EmColorId, entry.hex.stone.Value * stoneGlow.Value);
                material.SetFloat(EmPowerId, 1f);
            }
        }

        /// <summary>
        /// Reapplies both halves of the color system: every cached clone and every hex icon. It is
        /// called on in-game setting changes and after a watched-file reload. ApplyHexIcon skips
        /// icons that have not loaded yet.
        /// </summary>
        private void ApplyAllHexColors()
        {
            foreach (RecoloredMaterial entry in recoloredMaterials.Values)
            {
                ApplyHexColor(entry);
            }
            foreach (HexColor hex in hexColors)
            {
                ApplyHexIcon(hex);
            }
        }

        // Item icons are shared sprites whose textures aren't readable, so each hex gets a
        // sprite of its own, built once from the original's pixels read back through a GPU
        // blit. The original is never modified; toggling the colors swaps between the two.

        private void LoadHexIcons()
        {
            // Runs once the pickup catalog exists. Each hex's icon loads asynchronously when its
            // item has a valid addressable reference; otherwise the already-loaded
            // pickupIconSprite is used directly. A failed load leaves that hex's icon unchanged.
            foreach (HexColor hex in hexColors)
            {
                ItemDef item = hex.getItem();
                if (!item)
                {
                    continue;
                }

                AssetReferenceT<Sprite> reference = item.GetIconReference();
                if (reference != null && reference.RuntimeKeyIsValid())
                {
                    AsyncOperationHandle<Sprite> op = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey);
                    // The lambda captures this iteration's hex and item, so each completion sets
                    // up its own hex.
                    op.Completed += handle =>
                    {
                        if (handle.Status == AsyncOperationStatus.Succeeded)
                        {
                            SetupHexIcon(hex, item, handle.Result);
                        }
                    };
                }
                else
                {
                    SetupHexIcon(hex, item, item.pickupIconSprite);
                }
            }
        }

        /// <summary>
        /// Copies the original sprite's pixels into a new readable texture, classifies them once,
        /// and wraps the texture in a new centered sprite with the original's pixels-per-unit. It
        /// then applies the current colors. The original sprite and its reference are saved so
        /// ApplyHexIcon can switch back.
        /// </summary>
        private void SetupHexIcon(HexColor hex, ItemDef item, Sprite original)
        {
            if (!original)
            {
                Logger.LogWarning(hex.name + " icon not found; it won't be recolored.");
                return;
            }

            // textureRect locates the sprite inside its backing texture, which can be larger than
            // the sprite. Width and height are rounded to whole pixels.
            Rect spriteRect = original.textureRect;
            int width = Mathf.RoundToInt(spriteRect.width);
            int height = Mathf.RoundToInt(spriteRect.height);

            // Blit the whole backing texture and read back only the sprite's rect.
            Texture texture = original.texture;
            // ReadPixels reads from the active render texture, so the source is blitted into a
            // temporary one and made active for the read. Afterwards the previously active target
            // is restored and the temporary is released.
            RenderTexture blit = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(texture, blit);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = blit;
            Texture2D source = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = original.name + " (" + hex.name + ")"
            };
            // Reads just the sprite's rect into the new texture's origin, so the copy is exactly
            // width by height.
            source.ReadPixels(new Rect(spriteRect.x, spriteRect.y, width, height), 0, 0);
            source.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(blit);

            // These pixels are the unmodified baseline. source itself is overwritten on each
            // recolor.
            hex.originalIconPixels = source.GetPixels32();
            hex.iconClasses = ClassifyIcon(hex.originalIconPixels, width, height);
            hex.originalIcon = original;
            hex.originalIconReference = item.pickupIconSpriteReference;

            // The recolor lives entirely inside this private copy.
            hex.icon = Sprite.Create(source, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), original.pixelsPerUnit);
            hex.icon.name = source.name;
            hex.item = item;

            ApplyHexIcon(hex);

            // Debug dump into the config folder. One PNG comes from the saved baseline pixels and
            // one from source after ApplyHexIcon, which still holds the baseline if colors are
            // off.
            if (logHexMaterials.Value)
            {
                string dir = Path.Combine(Paths.ConfigPath, "HexTweaksIcons");
                Directory.CreateDirectory(dir);
                // Dump both the pixels ClassifyIcon saw and the drawn recolor.
                Texture2D originalTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                originalTexture.SetPixels32(hex.originalIconPixels);
                File.WriteAllBytes(Path.Combine(dir, hex.name + " original.png"), originalTexture.EncodeToPNG());
                File.WriteAllBytes(Path.Combine(dir, hex.name + " recolored.png"), source.EncodeToPNG());
                // Only the temporary dump texture is destroyed, because source backs the hex icon.
                Destroy(originalTexture);
            }
        }

        /// <summary>
        /// Shows either the recolored copy or the original on the item def, its pickup def and, for
        /// Ossification, the buff. Recolored pixels are rebuilt from the baseline with the current
        /// stone color and rune choice each time. It does nothing until SetupHexIcon has run for
        /// this hex.
        /// </summary>
        private void ApplyHexIcon(HexColor hex)
        {
            if (!hex.icon || hex.originalIconPixels == null)
            {
                return;
            }
            bool modified = hexColorsEnabled.Value;
            Sprite target = modified ? hex.icon : hex.originalIcon;

            // The copy's pixels are only written when Enabled is on; switching back off is a
            // pure Sprite swap.
            if (modified)
            {
                Texture2D texture = hex.icon.texture;
                texture.SetPixels32(RecolorIcon(hex.originalIconPixels, hex.iconClasses, hex.stone.Value, ResolveRuneColor(hex) == RuneColor.White));
                texture.Apply();
            }

            hex.item.pickupIconSprite = target;
            hex.item.pickupIconSpriteReference = modified ? new AssetReferenceT<Sprite>("") : (hex.originalIconReference ?? new AssetReferenceT<Sprite>(""));

            // The pickup def keeps its own copies of the icon, so update them too.
            PickupDef pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(hex.item.itemIndex));
            // A missing pickup def is skipped, but the item def still gets the sprite.
            if (pickup != null)
            {
                pickup.iconSprite = target;
                pickup.iconTexture = target.texture;
                pickup.iconSpriteReference = hex.item.pickupIconSpriteReference;
            }

            // The Ossification buff mirrors whichever icon its item currently shows.
            if (ossificationBuff && hex.item == DLC4Content.Items.BarrierEnemiesOnKill)
            {
                ossificationBuff.iconSprite = target;
            }
        }

        /// <summary>
        /// Per-pixel roles assigned by ClassifyIcon, stored as one byte per icon pixel.
        /// </summary>
        private enum IconPixel : byte
        {
            Transparent,
            Stone,
            Rune,
            Outline
        }

        /// <summary>
        /// Labels each pixel as transparent, stone, outline or rune. Stone is anything that is not
        /// a saturated yellow-green. Outline is yellow-green within 6 pixels of a pixel with alpha
        /// under 40 or of the image edge. Anything else is rune. Hue runs from 0 to 1 here, so the
        /// band 0.12 to 0.36 spans about 43 to 130 degrees.
        /// </summary>
        private static IconPixel[] ClassifyIcon(Color32[] source, int width, int height)
        {
            IconPixel[] classes = new IconPixel[source.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    Color32 pixel = source[index];
                    if (pixel.a == 0)
                    {
                        classes[index] = IconPixel.Transparent;
                        continue;
                    }

                    // Saturated yellow-green pixels are runes or outline; everything else is stone.
                    Color.RGBToHSV(pixel, out float hue, out float saturation, out _);
                    // For example, a pixel with saturation 0.2 is stone whatever its hue, and one
                    // at hue 0.5 is stone whatever its saturation.
                    if (!(saturation > 0.35f && hue > 0.12f && hue < 0.36f))
                    {
                        classes[index] = IconPixel.Stone;
                        continue;
                    }

                    // Rune pixels within 6 pixels of a (nearly) transparent pixel or the
                    // border count as outline.
                    bool nearTransparent = false;
                    // Scans a 13 by 13 window centred on the pixel, where any neighbor off the
                    // image counts. A rune pixel at x = 3 is therefore outline, because its window
                    // reaches x = -3. The break and the outer loop condition stop at the first
                    // hit.
                    for (int dy = -6; dy <= 6 && !nearTransparent; dy++)
                    {
                        for (int dx = -6; dx <= 6; dx++)
                        {
                            int nx = x + dx, ny = y + dy;
                            if (nx < 0 || ny < 0 || nx >= width || ny >= height || source[ny * width + nx].a < 40)
                            {
                                nearTransparent = true;
                                break;
                            }
                        }
                    }
                    classes[index] = nearTransparent ? IconPixel.Outline : IconPixel.Rune;
                }
            }
            return classes;
        }

        /// <summary>
        /// Builds new pixels from the baseline. Transparent pixels copy through, and every other
        /// class gets a target color scaled by the pixel's HSV value, so the original shading
        /// survives. Alpha is always taken from the source.
        /// </summary>
        private static Color32[] RecolorIcon(Color32[] source, IconPixel[] classes, Color stone, bool whiteRunes)
        {
            Color32[] target = new Color32[source.Length];
            // The outline keeps the source's alpha but takes a lightened stone color.
            Color outlineColor = Color.Lerp(stone, Color.white, 0.35f);
            for (int i = 0; i < source.Length; i++)
            {
                Color32 pixel = source[i];
                Color.RGBToHSV(pixel, out _, out _, out float brightness);

                Color color;
                switch (classes[i])
                {
                    case IconPixel.Transparent:
                        target[i] = pixel;
                        continue;
                    case IconPixel.Rune:
                        // White runes run from 75% to full white as value goes from 0 to 1, giving
                        // 0.875 at value 0.5. Black runes stay between black and 12% white.
                        color = whiteRunes
                            ? Color.Lerp(Color.white * 0.75f, Color.white, brightness)
                            : Color.Lerp(Color.black, Color.white * 0.12f, brightness);
                        break;
                    case IconPixel.Outline:
                        // The lightened stone is scaled by 0.4 + 0.8 * value, clamped to 1, so
                        // value 0.5 gives 0.8 of it and any value of 0.75 or more gives all of it.
                        color = outlineColor * Mathf.Clamp01(0.4f + brightness * 0.8f);
                        break;
                    default:
                        // The stone: recolored to the hex color, keeping its shading.
                        color = stone * Mathf.Clamp01(0.55f + brightness * 1.5f);
                        break;
                }
                // Alpha is set after scaling, because multiplying the colors above also scaled
                // their alpha. The conversion to Color32 then clamps the channels into 0 to 255.
                color.a = pixel.a / 255f;
                target[i] = color;
            }
            return target;
        }

        /// <summary>
        /// Returns the configured rune color. For Auto, it returns black when the stone's grayscale
        /// exceeds AutoRuneLuminanceThreshold and white otherwise, so a stone exactly at the
        /// threshold gets white runes.
        /// </summary>
        private RuneColor ResolveRuneColor(HexColor hex)
        {
            RuneColor runeColor = hex.runeColor.Value;
            if (runeColor == RuneColor.Auto)
            {
                runeColor = hex.stone.Value.grayscale > AutoRuneLuminanceThreshold ? RuneColor.Black : RuneColor.White;
            }
            return runeColor;
        }

        /// <summary>
        /// Turns the watcher's flag into a reload 0.3 s of unscaled time later. Each new change
        /// pushes the deadline back, so a burst of writes triggers a single reload. Colors are
        /// reapplied even when the reload throws.
        /// </summary>
        private void Update()
        {
            if (configFileChanged)
            {
                configFileChanged = false;
                // Config editors hold the file while saving, so give it a moment to close.
                configReloadTime = Time.unscaledTime + 0.3f;
            }
            // A positive configReloadTime marks a pending reload.
            if (configReloadTime > 0f && Time.unscaledTime >= configReloadTime)
            {
                configReloadTime = 0f;
                try
                {
                    Config.Reload();
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Couldn't reload config: " + e.Message);
                }
                ApplyAllHexColors();
            }
        }

        /// <summary>
        /// Watches only this plugin's config file for writes, size changes and re-creation, which
        /// covers editors that save by replacing the file. The events only set the flag; all reload
        /// work happens in Update on the main thread. If the watcher cannot be created, in-game
        /// setting changes still apply through SettingChanged.
        /// </summary>
        private void WatchConfigFile()
        {
            try
            {
                configWatcher = new FileSystemWatcher(
                    Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
                };
                configWatcher.Changed += (_, __) => configFileChanged = true;
                configWatcher.Created += (_, __) => configFileChanged = true;
                configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Logger.LogWarning("Couldn't watch the config file; color changes need a restart: " + e.Message);
            }
        }

        /// <summary>
        /// Disposes the watcher with the plugin so its events stop firing.
        /// </summary>
        private void OnDestroy()
        {
            configWatcher?.Dispose();
        }

        /// <summary>
        /// Debug dump of every renderer's materials and all their shader properties, read by type.
        /// Property types other than color, texture and vector are read as floats. The whole dump
        /// is written as one info log entry.
        /// </summary>
        private void LogHexMaterials(string hexName, List<Renderer> renderers)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("[Hex Colors] " + hexName + ": " + renderers.Count + " renderer(s)");
            foreach (Renderer renderer in renderers)
            {
                if (!renderer)
                {
                    continue;
                }
                sb.AppendLine("  " + renderer.GetType().Name + " '" + renderer.name + "' (root '" + renderer.transform.root.name + "')");
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (!material)
                    {
                        continue;
                    }
                    Shader shader = material.shader;
                    sb.AppendLine("    material '" + material.name + "', shader '" + (shader ? shader.name : "none") + "'");
                    if (!shader)
                    {
                        continue;
                    }
                    for (int pi = 0; pi < shader.GetPropertyCount(); pi++)
                    {
                        string pname = shader.GetPropertyName(pi);
                        string value;
                        switch (shader.GetPropertyType(pi))
                        {
                            case UnityEngine.Rendering.ShaderPropertyType.Color:
                                value = material.GetColor(pname).ToString();
                                break;
                            case UnityEngine.Rendering.ShaderPropertyType.Texture:
                                Texture tex = material.GetTexture(pname);
                                value = tex ? tex.name : "none";
                                break;
                            case UnityEngine.Rendering.ShaderPropertyType.Vector:
                                value = material.GetVector(pname).ToString();
                                break;
                            default:
                                value = material.GetFloat(pname).ToString("0.###");
                                break;
                        }
                        sb.AppendLine("      " + pname + " = " + value);
                    }
                }
            }
            Logger.LogInfo(sb.ToString());
        }

        /// <summary>
        /// NoInlining keeps the Looking Glass types inside this method, so they are only resolved
        /// when it runs. Awake schedules it only when Looking Glass is loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterLookingGlassStats()
        {
            LookingGlassStats.Register(this);
        }

        /// <summary>
        /// Tags a fog controller as patched for holders only. It carries what
        /// GetOwnStacksPatienceMultiplier needs: the controller and the ramp coefficient read from
        /// the manager's record.
        /// </summary>
        private class HolderOnlyMarker : MonoBehaviour
        {
            public FogDamageController controller;
            public float originalRamp;
        }

        /// <summary>
        /// Extra safe zone added to a Patience fog controller. A position counts as safe only when
        /// it exactly matches a team member whose body has no inventory or no Patience stacks. A
        /// holder's position, or a position matching no member, is outside.
        /// </summary>
        private class NonHolderSafeZone : IZone
        {
            private readonly TeamIndex team;

            public NonHolderSafeZone(TeamIndex team)
            {
                this.team = team;
            }

            public bool IsInBounds(Vector3 position)
            {
                IReadOnlyList<TeamComponent> members = TeamComponent.GetTeamMembers(team);
                for (int i = 0; i < members.Count; i++)
                {
                    TeamComponent member = members[i];
                    if (!member || member.transform.position != position)
                    {
                        continue;
                    }
                    CharacterBody body = member.body;
                    Inventory inventory = body ? body.inventory : null;
                    // Returns at the first member found at that exact position; later members
                    // sharing the position are not checked.
                    return !inventory || inventory.GetItemCountEffective(DLC4Content.Items.OutOfTPRadius) <= 0;
                }
                return false;
            }
        }

        /// <summary>
        /// Kept in its own class so that Looking Glass types are referenced only from here.
        /// </summary>
        private static class LookingGlassStats
        {
            /// <summary>
            /// Replaces Looking Glass's stat entry for each enabled rework, keyed by item index.
            /// Which items get entries is decided once, at registration. The value lambdas read the
            /// config live, so changed numbers show without registering again.
            /// </summary>
            public static void Register(HexTweaksPlugin plugin)
            {
                if (plugin.rainEnabled.Value && DLC4Content.Items.IncreasedDifficulty)
                {
                    LookingGlass.ItemStatsNameSpace.ItemStatsDef def = new LookingGlass.ItemStatsNameSpace.ItemStatsDef();
                    AddStat(def, "Damage Taken: ", LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType.Death, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits.Percentage);
                    AddStat(def, "Less Damage Dealt: ", LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType.Death, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits.Percentage);
                    AddStat(def, "Cooldown Increase: ", LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType.Death, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits.Percentage);
                    AddStat(def, "Attack Speed Reduction: ", LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType.Death, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits.Percentage);
                    AddStat(def, "Move Speed Reduction: ", LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType.Death, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits.Percentage);
                    // Values follow the order of the stats added above. Slows are shown as the
                    // fraction removed, so 0.1 with 2 stacks gives 1 - 1/1.2, about 16.7%.
                    def.calculateValuesFlat = count => new List<float>
                    {
                        plugin.rainDamagePerStack.Value * count,
                        MultiplicativeReduction(plugin.rainDamageDealtReductionPerStack.Value, count),
                        plugin.rainCooldownPerStack.Value * count,
                        1f - 1f / (1f + plugin.rainAttackSpeedReductionPerStack.Value * count),
                        1f - 1f / (1f + plugin.rainMoveSpeedReductionPerStack.Value * count)
                    };
                    LookingGlass.ItemStatsNameSpace.ItemDefinitions.allItemDefinitions[(int)DLC4Content.Items.IncreasedDifficulty.itemIndex] = def;
                }

                if (plugin.strifeEnabled.Value && DLC4Content.Items.HexMountain)
                {
                    LookingGlass.ItemStatsNameSpace.ItemStatsDef def = new LookingGlass.ItemStatsNameSpace.ItemStatsDef();
                    AddStat(def, "Boss Damage Taken: ", LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType.Death, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits.Percentage);
                    AddStat(def, "Less Damage Dealt to Bosses: ", LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType.Death, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits.Percentage);
                    def.calculateValuesFlat = count => new List<float>
                    {
                        plugin.strifeDamagePerStack.Value * count,
                        MultiplicativeReduction(plugin.strifeBossDamageDealtReductionPerStack.Value, count)
                    };
                    LookingGlass.ItemStatsNameSpace.ItemDefinitions.allItemDefinitions[(int)DLC4Content.Items.HexMountain.itemIndex] = def;
                }

                if (plugin.ossificationEnabled.Value && DLC4Content.Items.BarrierEnemiesOnKill)
                {
                    LookingGlass.ItemStatsNameSpace.ItemStatsDef def = new LookingGlass.ItemStatsNameSpace.ItemStatsDef();
                    AddStat(def, "Less Damage Dealt After Kill: ", LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType.Death, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits.Percentage);
                    AddStat(def, "Duration: ", LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType.Utility, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits.Seconds);
                    // Duration at count 1 is the base value, and 3 stacks with defaults give 9
                    // seconds.
                    def.calculateValuesFlat = count => new List<float>
                    {
                        Mathf.Clamp01(plugin.ossificationDamageReduction.Value),
                        plugin.ossificationDuration.Value + plugin.ossificationDurationPerStack.Value * (count - 1)
                    };
                    LookingGlass.ItemStatsNameSpace.ItemDefinitions.allItemDefinitions[(int)DLC4Content.Items.BarrierEnemiesOnKill.itemIndex] = def;
                }

                if (plugin.greedEnabled.Value && DLC4Content.Items.ShareItemsWithEnemies)
                {
                    LookingGlass.ItemStatsNameSpace.ItemStatsDef def = new LookingGlass.ItemStatsNameSpace.ItemStatsDef();
                    AddStat(def, "Gold Reduction: ", LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType.Gold, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits.Percentage);
                    def.calculateValuesFlat = count => new List<float>
                    {
                        MultiplicativeReduction(plugin.greedGoldReductionPerStack.Value, count)
                    };
                    LookingGlass.ItemStatsNameSpace.ItemDefinitions.allItemDefinitions[(int)DLC4Content.Items.ShareItemsWithEnemies.itemIndex] = def;
                }
            }

            /// <summary>
            /// The three lists are parallel, so each stat adds exactly one entry to each.
            /// </summary>
            private static void AddStat(LookingGlass.ItemStatsNameSpace.ItemStatsDef def, string description, LookingGlass.ItemStatsNameSpace.ItemStatsDef.ValueType valueType, LookingGlass.ItemStatsNameSpace.ItemStatsDef.MeasurementUnits units)
            {
                def.descriptions.Add(description);
                def.valueTypes.Add(valueType);
                def.measurementUnits.Add(units);
            }

            /// <summary>
            /// Total reduction after multiplicative stacking, so 0.25 with 2 stacks gives 1 -
            /// 0.75^2 = 0.4375. Values at or above 1 give 1, and negative ones give 0.
            /// </summary>
            private static float MultiplicativeReduction(float perStack, int count)
            {
                return 1f - Mathf.Pow(Mathf.Clamp01(1f - perStack), count);
            }
        }
    }
}
