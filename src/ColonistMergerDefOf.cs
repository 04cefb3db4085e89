/*
 * Holds defs looked up by name at startup; the pregnancy hediff is only required when Biotech is
 * active.
 */
using RimWorld;
using Verse;

namespace CombineColonistsMod
{
    [DefOf]
    public static class ColonistMergerDefOf
    {
        public static HediffDef SilkCircuit_ParadoxicalDissonance;
        public static IncidentDef SolarFlare;

        [MayRequire("Ludeon.RimWorld.Biotech")]
        public static HediffDef PregnantHuman;

        public static EffecterDef Vaporize_Heatwave;

        static ColonistMergerDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(ColonistMergerDefOf));
        }
    }
}
