// Stand-in for MMHOOK's On.* hooks on the game's methods. Adding a hook wraps the chain: the
// newest hook runs first, its orig runs the rest, and the last orig is the game's vanilla body.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class PickupDisplay
    {
        public delegate void orig_OnModelInstanceDiscovered(global::RoR2.PickupDisplay self, bool isNew);
        public delegate void hook_OnModelInstanceDiscovered(orig_OnModelInstanceDiscovered orig, global::RoR2.PickupDisplay self, bool isNew);

        private static readonly List<hook_OnModelInstanceDiscovered> onModelInstanceDiscoveredHooks = new List<hook_OnModelInstanceDiscovered>();

        public static event hook_OnModelInstanceDiscovered OnModelInstanceDiscovered
        {
            add => onModelInstanceDiscoveredHooks.Add(value);
            remove => onModelInstanceDiscoveredHooks.Remove(value);
        }

        internal static void CallOnModelInstanceDiscovered(global::RoR2.PickupDisplay self, bool isNew)
        {
            CallOnModelInstanceDiscovered(onModelInstanceDiscoveredHooks.Count - 1, self, isNew);
        }

        private static void CallOnModelInstanceDiscovered(int hook, global::RoR2.PickupDisplay self, bool isNew)
        {
            if (hook < 0)
            {
                self.VanillaOnModelInstanceDiscovered(isNew);
            }
            else
            {
                onModelInstanceDiscoveredHooks[hook]((self, isNew) => CallOnModelInstanceDiscovered(hook - 1, self, isNew), self, isNew);
            }
        }
    }

    public static class Util
    {
        public delegate int orig_GetTotalItemCountFromTeam(global::RoR2.Util.GetTotalItemCountFromTeamArgs args);
        public delegate int hook_GetTotalItemCountFromTeam(orig_GetTotalItemCountFromTeam orig, global::RoR2.Util.GetTotalItemCountFromTeamArgs args);

        private static readonly List<hook_GetTotalItemCountFromTeam> getTotalItemCountFromTeamHooks = new List<hook_GetTotalItemCountFromTeam>();

        public static event hook_GetTotalItemCountFromTeam GetTotalItemCountFromTeam
        {
            add => getTotalItemCountFromTeamHooks.Add(value);
            remove => getTotalItemCountFromTeamHooks.Remove(value);
        }

        internal static int CallGetTotalItemCountFromTeam(global::RoR2.Util.GetTotalItemCountFromTeamArgs args)
        {
            return CallGetTotalItemCountFromTeam(getTotalItemCountFromTeamHooks.Count - 1, args);
        }

        private static int CallGetTotalItemCountFromTeam(int hook, global::RoR2.Util.GetTotalItemCountFromTeamArgs args)
        {
            return hook < 0
                ? global::RoR2.Util.VanillaGetTotalItemCountFromTeam(args)
                : getTotalItemCountFromTeamHooks[hook]((args) => CallGetTotalItemCountFromTeam(hook - 1, args), args);
        }
    }

    public static class GlobalEventManager
    {
        public delegate void orig_ProcBarrierEnemiesOnKill(global::RoR2.DamageReport damageReport, int itemStacks, global::RoR2.CharacterBody victimBody, global::RoR2.TeamIndex attackerTeamIndex);
        public delegate void hook_ProcBarrierEnemiesOnKill(orig_ProcBarrierEnemiesOnKill orig, global::RoR2.DamageReport damageReport, int itemStacks, global::RoR2.CharacterBody victimBody, global::RoR2.TeamIndex attackerTeamIndex);

        private static readonly List<hook_ProcBarrierEnemiesOnKill> procBarrierEnemiesOnKillHooks = new List<hook_ProcBarrierEnemiesOnKill>();

        public static event hook_ProcBarrierEnemiesOnKill ProcBarrierEnemiesOnKill
        {
            add => procBarrierEnemiesOnKillHooks.Add(value);
            remove => procBarrierEnemiesOnKillHooks.Remove(value);
        }

        internal static void CallProcBarrierEnemiesOnKill(global::RoR2.DamageReport damageReport, int itemStacks, global::RoR2.CharacterBody victimBody, global::RoR2.TeamIndex attackerTeamIndex)
        {
            CallProcBarrierEnemiesOnKill(procBarrierEnemiesOnKillHooks.Count - 1, damageReport, itemStacks, victimBody, attackerTeamIndex);
        }

        private static void CallProcBarrierEnemiesOnKill(int hook, global::RoR2.DamageReport damageReport, int itemStacks, global::RoR2.CharacterBody victimBody, global::RoR2.TeamIndex attackerTeamIndex)
        {
            if (hook < 0)
            {
                global::RoR2.GlobalEventManager.VanillaProcBarrierEnemiesOnKill(damageReport, itemStacks, victimBody, attackerTeamIndex);
            }
            else
            {
                procBarrierEnemiesOnKillHooks[hook]((damageReport, itemStacks, victimBody, attackerTeamIndex) => CallProcBarrierEnemiesOnKill(hook - 1, damageReport, itemStacks, victimBody, attackerTeamIndex), damageReport, itemStacks, victimBody, attackerTeamIndex);
            }
        }
    }

    public static class CharacterMaster
    {
        public delegate void orig_GiveMoney_uint_bool(global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager);
        public delegate void hook_GiveMoney_uint_bool(orig_GiveMoney_uint_bool orig, global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager);

        private static readonly List<hook_GiveMoney_uint_bool> giveMoney_uint_boolHooks = new List<hook_GiveMoney_uint_bool>();

        public static event hook_GiveMoney_uint_bool GiveMoney_uint_bool
        {
            add => giveMoney_uint_boolHooks.Add(value);
            remove => giveMoney_uint_boolHooks.Remove(value);
        }

        internal static void CallGiveMoney_uint_bool(global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager)
        {
            CallGiveMoney_uint_bool(giveMoney_uint_boolHooks.Count - 1, self, amount, bypassStatManager);
        }

        private static void CallGiveMoney_uint_bool(int hook, global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager)
        {
            if (hook < 0)
            {
                self.VanillaGiveMoney(amount, bypassStatManager);
            }
            else
            {
                giveMoney_uint_boolHooks[hook]((self, amount, bypassStatManager) => CallGiveMoney_uint_bool(hook - 1, self, amount, bypassStatManager), self, amount, bypassStatManager);
            }
        }

        public delegate void orig_AddDeployable(global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot);
        public delegate void hook_AddDeployable(orig_AddDeployable orig, global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot);

        private static readonly List<hook_AddDeployable> addDeployableHooks = new List<hook_AddDeployable>();

        public static event hook_AddDeployable AddDeployable
        {
            add => addDeployableHooks.Add(value);
            remove => addDeployableHooks.Remove(value);
        }

        internal static void CallAddDeployable(global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot)
        {
            CallAddDeployable(addDeployableHooks.Count - 1, self, deployable, slot);
        }

        private static void CallAddDeployable(int hook, global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot)
        {
            if (hook < 0)
            {
                self.VanillaAddDeployable(deployable, slot);
            }
            else
            {
                addDeployableHooks[hook]((self, deployable, slot) => CallAddDeployable(hook - 1, self, deployable, slot), self, deployable, slot);
            }
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        private static readonly List<hook_TakeDamageProcess> takeDamageProcessHooks = new List<hook_TakeDamageProcess>();

        public static event hook_TakeDamageProcess TakeDamageProcess
        {
            add => takeDamageProcessHooks.Add(value);
            remove => takeDamageProcessHooks.Remove(value);
        }

        internal static void CallTakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            CallTakeDamageProcess(takeDamageProcessHooks.Count - 1, self, damageInfo);
        }

        private static void CallTakeDamageProcess(int hook, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            if (hook < 0)
            {
                self.VanillaTakeDamageProcess(damageInfo);
            }
            else
            {
                takeDamageProcessHooks[hook]((self, damageInfo) => CallTakeDamageProcess(hook - 1, self, damageInfo), self, damageInfo);
            }
        }
    }

    public static class FogDamageController
    {
        public delegate void orig_MyFixedUpdate(global::RoR2.FogDamageController self, float deltaTime);
        public delegate void hook_MyFixedUpdate(orig_MyFixedUpdate orig, global::RoR2.FogDamageController self, float deltaTime);

        private static readonly List<hook_MyFixedUpdate> myFixedUpdateHooks = new List<hook_MyFixedUpdate>();

        public static event hook_MyFixedUpdate MyFixedUpdate
        {
            add => myFixedUpdateHooks.Add(value);
            remove => myFixedUpdateHooks.Remove(value);
        }

        internal static void CallMyFixedUpdate(global::RoR2.FogDamageController self, float deltaTime)
        {
            CallMyFixedUpdate(myFixedUpdateHooks.Count - 1, self, deltaTime);
        }

        private static void CallMyFixedUpdate(int hook, global::RoR2.FogDamageController self, float deltaTime)
        {
            if (hook < 0)
            {
                self.VanillaMyFixedUpdate(deltaTime);
            }
            else
            {
                myFixedUpdateHooks[hook]((self, deltaTime) => CallMyFixedUpdate(hook - 1, self, deltaTime), self, deltaTime);
            }
        }
    }

    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);

        private static readonly List<hook_GetLocalizedStringByToken> getLocalizedStringByTokenHooks = new List<hook_GetLocalizedStringByToken>();

        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken
        {
            add => getLocalizedStringByTokenHooks.Add(value);
            remove => getLocalizedStringByTokenHooks.Remove(value);
        }

        internal static string CallGetLocalizedStringByToken(global::RoR2.Language self, string token)
        {
            return CallGetLocalizedStringByToken(getLocalizedStringByTokenHooks.Count - 1, self, token);
        }

        private static string CallGetLocalizedStringByToken(int hook, global::RoR2.Language self, string token)
        {
            return hook < 0
                ? self.VanillaGetLocalizedStringByToken(token)
                : getLocalizedStringByTokenHooks[hook]((self, token) => CallGetLocalizedStringByToken(hook - 1, self, token), self, token);
        }
    }
}

namespace On.RoR2.Items
{
    public static class ShareItemsWithEnemiesBehaviour
    {
        public delegate void orig_FixedUpdate(global::RoR2.Items.ShareItemsWithEnemiesBehaviour self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.Items.ShareItemsWithEnemiesBehaviour self);

        private static readonly List<hook_FixedUpdate> fixedUpdateHooks = new List<hook_FixedUpdate>();

        public static event hook_FixedUpdate FixedUpdate
        {
            add => fixedUpdateHooks.Add(value);
            remove => fixedUpdateHooks.Remove(value);
        }

        internal static void CallFixedUpdate(global::RoR2.Items.ShareItemsWithEnemiesBehaviour self)
        {
            CallFixedUpdate(fixedUpdateHooks.Count - 1, self);
        }

        private static void CallFixedUpdate(int hook, global::RoR2.Items.ShareItemsWithEnemiesBehaviour self)
        {
            if (hook < 0)
            {
                self.VanillaFixedUpdate();
            }
            else
            {
                fixedUpdateHooks[hook]((self) => CallFixedUpdate(hook - 1, self), self);
            }
        }
    }

    public static class OutOfTPRadiusManager
    {
        public delegate void orig_InstantiateDamagerForTeam(global::RoR2.IZone safeZone, global::RoR2.TeamIndex affectedTeam, int itemCount);
        public delegate void hook_InstantiateDamagerForTeam(orig_InstantiateDamagerForTeam orig, global::RoR2.IZone safeZone, global::RoR2.TeamIndex affectedTeam, int itemCount);

        private static readonly List<hook_InstantiateDamagerForTeam> instantiateDamagerForTeamHooks = new List<hook_InstantiateDamagerForTeam>();

        public static event hook_InstantiateDamagerForTeam InstantiateDamagerForTeam
        {
            add => instantiateDamagerForTeamHooks.Add(value);
            remove => instantiateDamagerForTeamHooks.Remove(value);
        }

        internal static void CallInstantiateDamagerForTeam(global::RoR2.IZone safeZone, global::RoR2.TeamIndex affectedTeam, int itemCount)
        {
            CallInstantiateDamagerForTeam(instantiateDamagerForTeamHooks.Count - 1, safeZone, affectedTeam, itemCount);
        }

        private static void CallInstantiateDamagerForTeam(int hook, global::RoR2.IZone safeZone, global::RoR2.TeamIndex affectedTeam, int itemCount)
        {
            if (hook < 0)
            {
                global::RoR2.Items.OutOfTPRadiusManager.VanillaInstantiateDamagerForTeam(safeZone, affectedTeam, itemCount);
            }
            else
            {
                instantiateDamagerForTeamHooks[hook]((safeZone, affectedTeam, itemCount) => CallInstantiateDamagerForTeam(hook - 1, safeZone, affectedTeam, itemCount), safeZone, affectedTeam, itemCount);
            }
        }
    }
}

namespace On.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public delegate void orig_ManagedFixedUpdate(global::RoR2.CharacterAI.BaseAI self, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.CharacterAI.BaseAI self, float deltaTime);

        private static readonly List<hook_ManagedFixedUpdate> managedFixedUpdateHooks = new List<hook_ManagedFixedUpdate>();

        public static event hook_ManagedFixedUpdate ManagedFixedUpdate
        {
            add => managedFixedUpdateHooks.Add(value);
            remove => managedFixedUpdateHooks.Remove(value);
        }

        internal static void CallManagedFixedUpdate(global::RoR2.CharacterAI.BaseAI self, float deltaTime)
        {
            CallManagedFixedUpdate(managedFixedUpdateHooks.Count - 1, self, deltaTime);
        }

        private static void CallManagedFixedUpdate(int hook, global::RoR2.CharacterAI.BaseAI self, float deltaTime)
        {
            if (hook < 0)
            {
                self.VanillaManagedFixedUpdate(deltaTime);
            }
            else
            {
                managedFixedUpdateHooks[hook]((self, deltaTime) => CallManagedFixedUpdate(hook - 1, self, deltaTime), self, deltaTime);
            }
        }

        public delegate global::RoR2.HurtBox orig_FindEnemyHurtBox(global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);
        public delegate global::RoR2.HurtBox hook_FindEnemyHurtBox(orig_FindEnemyHurtBox orig, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);

        private static readonly List<hook_FindEnemyHurtBox> findEnemyHurtBoxHooks = new List<hook_FindEnemyHurtBox>();

        public static event hook_FindEnemyHurtBox FindEnemyHurtBox
        {
            add => findEnemyHurtBoxHooks.Add(value);
            remove => findEnemyHurtBoxHooks.Remove(value);
        }

        internal static global::RoR2.HurtBox CallFindEnemyHurtBox(global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS)
        {
            return CallFindEnemyHurtBox(findEnemyHurtBoxHooks.Count - 1, self, maxDistance, full360Vision, filterByLoS);
        }

        private static global::RoR2.HurtBox CallFindEnemyHurtBox(int hook, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS)
        {
            return hook < 0
                ? self.VanillaFindEnemyHurtBox(maxDistance, full360Vision, filterByLoS)
                : findEnemyHurtBoxHooks[hook]((self, maxDistance, full360Vision, filterByLoS) => CallFindEnemyHurtBox(hook - 1, self, maxDistance, full360Vision, filterByLoS), self, maxDistance, full360Vision, filterByLoS);
        }
    }
}
