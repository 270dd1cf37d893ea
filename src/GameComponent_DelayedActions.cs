/*
 * Runs an action at once when the game is not paused. Otherwise it stores the action in a static
 * list, which the next game tick runs in full. A new or loaded game starts with an empty list.
 */
using System;
using System.Collections.Generic;
using Verse;

namespace Wudao
{
    public class GameComponent_DelayedActions : GameComponent
    {
        private static readonly List<Action> queue = new List<Action>();

        public GameComponent_DelayedActions(Game game) { queue.Clear(); }

        public static void ExecuteWhenUnpaused(Action action)
        {
            if (!Find.TickManager.Paused) action();
            else queue.Add(action);
        }

        public override void GameComponentTick()
        {
            if (queue.Count > 0)
            {
                // A copy is iterated so that actions queued while running land in the cleared list
                // for the next tick, and the list is never changed during enumeration.
                var list = new List<Action>(queue);
                queue.Clear();
                // An exception from one action is logged, and the rest of the copy still runs.
                foreach (var a in list)
                {
                    try { a(); }
                    catch (Exception ex) { Log.Error($"Wudao delayed action error: {ex}"); }
                }
            }
        }
    }
}
