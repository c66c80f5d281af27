// Stand-in for R2API: adding a buff to the game's catalog, and the stat hook that
// CharacterBody.RecalculateStats raises before it applies the summed changes.
using RoR2;

namespace R2API
{
    public static class ContentAddition
    {
        public static bool AddBuffDef(BuffDef buffDef)
        {
            BuffCatalog.buffDefs.Add(buffDef);
            return true;
        }
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        public class StatHookEventArgs
        {
            public float damageTotalMult = 1f;
            public float attackSpeedReductionMultAdd;
            public float moveSpeedReductionMultAdd;
            public SkillStats allSkills = new SkillStats();
        }

        public class SkillStats
        {
            public float cooldownMultAdd;
        }

        internal static StatHookEventArgs GetArgs(CharacterBody body)
        {
            StatHookEventArgs args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}
