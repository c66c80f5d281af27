// Stand-in for MMHOOK's On.* hooks on the game's methods. Adding a hook wraps the chain: the
// newest hook runs first, its orig runs the rest, and the last orig is the game's vanilla body.
// Hooks can't be removed here; the plugin never removes one.
using System;

namespace On.RoR2
{
    public static class PickupDisplay
    {
        public delegate void orig_OnModelInstanceDiscovered(global::RoR2.PickupDisplay self, bool isNew);
        public delegate void hook_OnModelInstanceDiscovered(orig_OnModelInstanceDiscovered orig, global::RoR2.PickupDisplay self, bool isNew);

        /// <summary>
        /// Each chain lives in a static delegate that runs only when the stub's own method calls
        /// it, whereas MMHOOK detours the game's method itself, so calls from anywhere reach the
        /// hooks.
        /// </summary>
        internal static orig_OnModelInstanceDiscovered CallOnModelInstanceDiscovered = (self, isNew) => self.VanillaOnModelInstanceDiscovered(isNew);

        public static event hook_OnModelInstanceDiscovered OnModelInstanceDiscovered
        {
            add
            {
                orig_OnModelInstanceDiscovered next = CallOnModelInstanceDiscovered;
                CallOnModelInstanceDiscovered = (self, isNew) => value(next, self, isNew);
            }
            remove => throw new NotSupportedException();
        }
    }

    public static class Util
    {
        public delegate int orig_GetTotalItemCountFromTeam(global::RoR2.Util.GetTotalItemCountFromTeamArgs args);
        public delegate int hook_GetTotalItemCountFromTeam(orig_GetTotalItemCountFromTeam orig, global::RoR2.Util.GetTotalItemCountFromTeamArgs args);

        internal static orig_GetTotalItemCountFromTeam CallGetTotalItemCountFromTeam = (args) => global::RoR2.Util.VanillaGetTotalItemCountFromTeam(args);

        public static event hook_GetTotalItemCountFromTeam GetTotalItemCountFromTeam
        {
            add
            {
                orig_GetTotalItemCountFromTeam next = CallGetTotalItemCountFromTeam;
                CallGetTotalItemCountFromTeam = (args) => value(next, args);
            }
            remove => throw new NotSupportedException();
        }
    }

    public static class GlobalEventManager
    {
        public delegate void orig_ProcBarrierEnemiesOnKill(global::RoR2.DamageReport damageReport, int itemStacks, global::RoR2.CharacterBody victimBody, global::RoR2.TeamIndex attackerTeamIndex);
        public delegate void hook_ProcBarrierEnemiesOnKill(orig_ProcBarrierEnemiesOnKill orig, global::RoR2.DamageReport damageReport, int itemStacks, global::RoR2.CharacterBody victimBody, global::RoR2.TeamIndex attackerTeamIndex);

        internal static orig_ProcBarrierEnemiesOnKill CallProcBarrierEnemiesOnKill = (damageReport, itemStacks, victimBody, attackerTeamIndex) => global::RoR2.GlobalEventManager.VanillaProcBarrierEnemiesOnKill(damageReport, itemStacks, victimBody, attackerTeamIndex);

        public static event hook_ProcBarrierEnemiesOnKill ProcBarrierEnemiesOnKill
        {
            add
            {
                orig_ProcBarrierEnemiesOnKill next = CallProcBarrierEnemiesOnKill;
                CallProcBarrierEnemiesOnKill = (damageReport, itemStacks, victimBody, attackerTeamIndex) => value(next, damageReport, itemStacks, victimBody, attackerTeamIndex);
            }
            remove => throw new NotSupportedException();
        }
    }

    public static class CharacterMaster
    {
        public delegate void orig_GiveMoney_uint_bool(global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager);
        public delegate void hook_GiveMoney_uint_bool(orig_GiveMoney_uint_bool orig, global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager);

        internal static orig_GiveMoney_uint_bool CallGiveMoney_uint_bool = (self, amount, bypassStatManager) => self.VanillaGiveMoney(amount, bypassStatManager);

        public static event hook_GiveMoney_uint_bool GiveMoney_uint_bool
        {
            add
            {
                orig_GiveMoney_uint_bool next = CallGiveMoney_uint_bool;
                CallGiveMoney_uint_bool = (self, amount, bypassStatManager) => value(next, self, amount, bypassStatManager);
            }
            remove => throw new NotSupportedException();
        }

        public delegate void orig_AddDeployable(global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot);
        public delegate void hook_AddDeployable(orig_AddDeployable orig, global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot);

        internal static orig_AddDeployable CallAddDeployable = (self, deployable, slot) => self.VanillaAddDeployable(deployable, slot);

        public static event hook_AddDeployable AddDeployable
        {
            add
            {
                orig_AddDeployable next = CallAddDeployable;
                CallAddDeployable = (self, deployable, slot) => value(next, self, deployable, slot);
            }
            remove => throw new NotSupportedException();
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        internal static orig_TakeDamageProcess CallTakeDamageProcess = (self, damageInfo) => self.VanillaTakeDamageProcess(damageInfo);

        public static event hook_TakeDamageProcess TakeDamageProcess
        {
            add
            {
                orig_TakeDamageProcess next = CallTakeDamageProcess;
                CallTakeDamageProcess = (self, damageInfo) => value(next, self, damageInfo);
            }
            remove => throw new NotSupportedException();
        }
    }

    public static class FogDamageController
    {
        public delegate void orig_MyFixedUpdate(global::RoR2.FogDamageController self, float deltaTime);
        public delegate void hook_MyFixedUpdate(orig_MyFixedUpdate orig, global::RoR2.FogDamageController self, float deltaTime);

        internal static orig_MyFixedUpdate CallMyFixedUpdate = (self, deltaTime) => self.VanillaMyFixedUpdate(deltaTime);

        public static event hook_MyFixedUpdate MyFixedUpdate
        {
            add
            {
                orig_MyFixedUpdate next = CallMyFixedUpdate;
                CallMyFixedUpdate = (self, deltaTime) => value(next, self, deltaTime);
            }
            remove => throw new NotSupportedException();
        }
    }

    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);

        internal static orig_GetLocalizedStringByToken CallGetLocalizedStringByToken = (self, token) => self.VanillaGetLocalizedStringByToken(token);

        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken
        {
            add
            {
                orig_GetLocalizedStringByToken next = CallGetLocalizedStringByToken;
                CallGetLocalizedStringByToken = (self, token) => value(next, self, token);
            }
            remove => throw new NotSupportedException();
        }
    }
}

namespace On.RoR2.Items
{
    public static class ShareItemsWithEnemiesBehaviour
    {
        public delegate void orig_FixedUpdate(global::RoR2.Items.ShareItemsWithEnemiesBehaviour self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.Items.ShareItemsWithEnemiesBehaviour self);

        internal static orig_FixedUpdate CallFixedUpdate = (self) => self.VanillaFixedUpdate();

        public static event hook_FixedUpdate FixedUpdate
        {
            add
            {
                orig_FixedUpdate next = CallFixedUpdate;
                CallFixedUpdate = (self) => value(next, self);
            }
            remove => throw new NotSupportedException();
        }
    }

    public static class OutOfTPRadiusManager
    {
        public delegate void orig_InstantiateDamagerForTeam(global::RoR2.IZone safeZone, global::RoR2.TeamIndex affectedTeam, int itemCount);
        public delegate void hook_InstantiateDamagerForTeam(orig_InstantiateDamagerForTeam orig, global::RoR2.IZone safeZone, global::RoR2.TeamIndex affectedTeam, int itemCount);

        internal static orig_InstantiateDamagerForTeam CallInstantiateDamagerForTeam = (safeZone, affectedTeam, itemCount) => global::RoR2.Items.OutOfTPRadiusManager.VanillaInstantiateDamagerForTeam(safeZone, affectedTeam, itemCount);

        public static event hook_InstantiateDamagerForTeam InstantiateDamagerForTeam
        {
            add
            {
                orig_InstantiateDamagerForTeam next = CallInstantiateDamagerForTeam;
                CallInstantiateDamagerForTeam = (safeZone, affectedTeam, itemCount) => value(next, safeZone, affectedTeam, itemCount);
            }
            remove => throw new NotSupportedException();
        }
    }
}

namespace On.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public delegate void orig_ManagedFixedUpdate(global::RoR2.CharacterAI.BaseAI self, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.CharacterAI.BaseAI self, float deltaTime);

        internal static orig_ManagedFixedUpdate CallManagedFixedUpdate = (self, deltaTime) => self.VanillaManagedFixedUpdate(deltaTime);

        public static event hook_ManagedFixedUpdate ManagedFixedUpdate
        {
            add
            {
                orig_ManagedFixedUpdate next = CallManagedFixedUpdate;
                CallManagedFixedUpdate = (self, deltaTime) => value(next, self, deltaTime);
            }
            remove => throw new NotSupportedException();
        }

        public delegate global::RoR2.HurtBox orig_FindEnemyHurtBox(global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);
        public delegate global::RoR2.HurtBox hook_FindEnemyHurtBox(orig_FindEnemyHurtBox orig, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);

        internal static orig_FindEnemyHurtBox CallFindEnemyHurtBox = (self, maxDistance, full360Vision, filterByLoS) => self.VanillaFindEnemyHurtBox(maxDistance, full360Vision, filterByLoS);

        public static event hook_FindEnemyHurtBox FindEnemyHurtBox
        {
            add
            {
                orig_FindEnemyHurtBox next = CallFindEnemyHurtBox;
                CallFindEnemyHurtBox = (self, maxDistance, full360Vision, filterByLoS) => value(next, self, maxDistance, full360Vision, filterByLoS);
            }
            remove => throw new NotSupportedException();
        }
    }
}
