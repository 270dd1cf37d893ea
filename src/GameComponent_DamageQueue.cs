/*
 * Holds a static FIFO queue of actions and runs at most three of them per game tick. An exception
 * in one action is caught and logged, so later actions still run. Because the queue is static, it
 * outlives any single game and is not saved.
 */
using System;
using System.Collections.Generic;
using Verse;

namespace Wudao
{
    public class GameComponent_DamageQueue : GameComponent
    {
        private static readonly Queue<Action> queue = new Queue<Action>();
        private const int MaxPerTick = 3;

        public GameComponent_DamageQueue(Game game) { }

        public static void Enqueue(Action action) => queue.Enqueue(action);

        public override void GameComponentTick()
        {
            int processed = 0;
            // Ten queued actions take four ticks to drain: 3, 3, 3, then 1.
            while (processed < MaxPerTick && queue.Count > 0)
            {
                try { queue.Dequeue()(); }
                catch (Exception ex) { Log.Error($"Wudao damage queue action error: {ex}"); /* isolated, other damages unaffected */ }
                // The counter also advances when an action throws, so a failing action still uses
                // one of the three slots.
                processed++;
            }
        }
    }
}
