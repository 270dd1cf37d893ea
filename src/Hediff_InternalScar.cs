/*
 * Being a Hediff_Injury, it is cleared by revival in GameComponent_Resurrection.
 */
using RimWorld;
using Verse;

namespace Wudao
{
    public class Hediff_InternalScar : Hediff_Injury
    {
    }
}
