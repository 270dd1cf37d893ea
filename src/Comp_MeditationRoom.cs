/*
 * Offers a meditate order on a building to drafted pawns that have a realm. The order starts the
 * WudaoMeditate job aimed at the building. The job def is looked up by name on first use and
 * cached in a static field that all instances share. The file also holds a helper that attaches a
 * comp-properties type to a ThingDef at most once.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace Wudao
{
    public static class CompUtility
    {
        /// <summary>
        /// Creates the comps list when it is null and adds a new T only when no entry of type T
        /// exists, so repeated calls never add a duplicate.
        /// </summary>
        public static void EnsureComp<T>(ThingDef def) where T : CompProperties, new()
        {
            if (def.comps == null) def.comps = new List<CompProperties>();
            foreach (var c in def.comps)
                if (c is T) return;
            def.comps.Add(new T());
        }
    }

    public class CompProperties_MeditationRoom : CompProperties
    {
        public CompProperties_MeditationRoom()
        {
            compClass = typeof(Comp_MeditationRoom);
        }
    }

    public class Comp_MeditationRoom : ThingComp
    {
        private static JobDef _meditateJobDef;

        public override IEnumerable<FloatMenuOption> CompFloatMenuOptions(Pawn selPawn)
        {
            if (!selPawn.Drafted) yield break;
            var qi = QiBloodSystem.GetQiBlood(selPawn);
            if (qi?.realm == null) yield break;

            // GetNamed with false returns null instead of logging an error. If the def is absent,
            // the field stays null and the lookup repeats on every menu build.
            if (_meditateJobDef == null)
                _meditateJobDef = DefDatabase<JobDef>.GetNamed("WudaoMeditate", false);

            yield return new FloatMenuOption(
                "冥想",
                () =>
                {
                    var job = JobMaker.MakeJob(_meditateJobDef, parent);
                    selPawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
                }
            );
        }
    }
}
