/*
 * Registers an empty game component that holds no state and overrides nothing.
 */
using Verse;

namespace Wudao
{
    public class GameComponent_TechniqueDefer : GameComponent
    {
        public GameComponent_TechniqueDefer(Game game) { }
    }
}
