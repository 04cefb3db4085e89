/*
 * Rejects placement when the map already lists a thing of the same def other than thingToIgnore;
 * defs that are not ThingDefs always pass.
 */
using RimWorld;
using Verse;

namespace CombineColonistsMod
{
    public class PlaceWorker_OnlyOneColonistMergerPerMap : PlaceWorker
    {
        public override AcceptanceReport AllowsPlacing(
            BuildableDef checkingDef,
            IntVec3 loc,
            Rot4 rot,
            Map map,
            Thing thingToIgnore = null,
            Thing thing = null)
        {
            if (checkingDef is ThingDef thingDef &&
                map.listerThings.ThingsOfDef(thingDef).Any(existingThing => existingThing != thingToIgnore))
            {
                return new AcceptanceReport("ColonistMerger_PlaceWorker_OnlyOne".Translate());
            }
            return true;
        }
    }
}
