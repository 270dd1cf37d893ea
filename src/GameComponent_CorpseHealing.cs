/*
 * Every 600 ticks, walks the corpses on every map and calls HealCorpseAndResurrect for each corpse
 * whose inner pawn has qi-blood.
 */
using System.Linq;
using Verse;

namespace Wudao
{
    public class GameComponent_CorpseHealing : GameComponent
    {
        /// <summary>
        /// At the normal speed of 60 ticks per second, 600 ticks is 10 seconds.
        /// </summary>
        private const int HealIntervalTicks = 600;
        /// <summary>
        /// The counter has no save handling, so after a load the count starts again from 0.
        /// </summary>
        private int tickCounter;

        public GameComponent_CorpseHealing(Game game) { }

        public override void GameComponentTick()
        {
            tickCounter++;
            if (tickCounter < HealIntervalTicks) return;
            tickCounter = 0;

            if (Find.Maps == null) return;
            foreach (var map in Find.Maps)
            {
                var corpses = map.listerThings?.ThingsInGroup(ThingRequestGroup.Corpse);
                if (corpses == null) continue;

                // A copy is walked: a resurrection takes its corpse off the live list.
                foreach (var thing in corpses.ToList())
                {
                    // Destroyed corpses and corpses without an inner pawn are skipped.
                    if (!(thing is Corpse c) || c.Destroyed || c.InnerPawn == null)
                        continue;

                    var qi = QiBloodSystem.GetQiBlood(c.InnerPawn);
                    // Any qi-blood hediff is enough here, and this check does not require a realm.
                    if (qi == null) continue;

                    qi.HealCorpseAndResurrect();
                }
            }
        }
    }
}
