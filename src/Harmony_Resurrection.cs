/*
 * Gives cultivators of realm order 6 and above a limited number of revivals. A prefix on Pawn.Kill
 * spends one charge, lets the death go ahead and queues the pawn. A game component waits for the
 * corpse, counts 180 ticks beside it, then revives the pawn with injuries, blood loss and missing
 * parts restored. The charge count and realm name travel with the queued entry, so they can be
 * written back if revival leaves the realm empty. Both queues are saved with the game, and loading
 * a game replaces them.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Wudao
{
    [HarmonyPatch(typeof(Pawn), "Kill")]
    [HarmonyPriority(700)]
    public static class Harmony_Resurrection
    {
        /// <summary>
        /// Returns true on every path, so Kill always runs; revival happens only afterwards through
        /// the queue.
        /// </summary>
        private static bool Prefix(Pawn __instance)
        {
            if (__instance.Dead) return true;

            var h = QiBloodSystem.GetQiBlood(__instance);
            // Only realm order 6 and above qualifies, and with no charges left the pawn dies for
            // good.
            if (h?.realm == null || h.realm.order < 6) return true; // 人仙及以下

            if (h.revivalCharges <= 0) return true;

            // 触发复活
            Log.Message(string.Format("Wudao: {0} 触发血窍，3秒后复活。剩余次数={1}",
                __instance.LabelShort, h.revivalCharges - 1));
            h.deathCount++;

            // Example: 3 charges become 2, and 2 is what the queue stores and the revival message
            // shows.
            h.revivalCharges--;

            // 在pawn死亡前通知关门弟子死亡
            ApprenticeshipRelation.OnStudentDied(__instance);

            // 加入复活队列
            GameComponent_Resurrection.QueueForResurrection(__instance, h.revivalCharges, h.realm.defName);

            return true; // 继续执行Kill()，Game Component会在3秒后复活
        }
    }

    /// <summary>
    /// 复活队列管理 — 3秒后自动复活。
    /// </summary>
    public class GameComponent_Resurrection : GameComponent
    {
        /// <summary>
        /// The lists are static, so every instance of the component works on the same queues;
        /// ExposeData saves them and, on loading, refills them from the save.
        /// </summary>
        private static readonly List<PendingResurrection> pending = new List<PendingResurrection>();
        // Queue used by Harmony prefix to enqueue dying pawns
        private static readonly List<Pawn> queuePawns = new List<Pawn>();
        /// <summary>
        /// The three queue lists are parallel, with index i in each belonging to the same pawn, so
        /// they must always be added to and removed from together.
        /// </summary>
        private static readonly List<int> queueChargesRemaining = new List<int>();
        private static readonly List<string> queueRealmNames = new List<string>();

        public GameComponent_Resurrection(Game game) : base() { }

        public override void ExposeData()
        {
            var saved = new List<PendingResurrection>(pending);
            var savedPawns = new List<Pawn>(queuePawns);
            var savedCharges = new List<int>(queueChargesRemaining);
            var savedRealms = new List<string>(queueRealmNames);
            Scribe_Collections.Look(ref saved, "pending", LookMode.Deep);
            Scribe_Collections.Look(ref savedPawns, "queuePawns", LookMode.Reference);
            Scribe_Collections.Look(ref savedCharges, "queueCharges", LookMode.Value);
            Scribe_Collections.Look(ref savedRealms, "queueRealmNames", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.Saving) return;
            Refill(pending, saved);
            Refill(queuePawns, savedPawns);
            Refill(queueChargesRemaining, savedCharges);
            Refill(queueRealmNames, savedRealms);
        }

        private static void Refill<T>(List<T> list, List<T> loaded)
        {
            list.Clear();
            if (loaded != null) list.AddRange(loaded);
        }

        public static void QueueForResurrection(Pawn pawn, int remainingCharges, string realmName)
        {
            queuePawns.Add(pawn);
            queueChargesRemaining.Add(remainingCharges);
            queueRealmNames.Add(realmName);
        }

        public override void GameComponentTick()
        {
            // Check queue for pawns that just died
            for (int i = queuePawns.Count - 1; i >= 0; i--)
            {
                // Walking from the end lets RemoveAt drop entries without skipping the next one.
                var pawn = queuePawns[i];
                // A queued pawn waits here until Kill has produced its corpse; the prefix runs
                // before that, so no corpse exists at queue time.
                if (pawn.Corpse != null)
                {
                    pending.Add(new PendingResurrection
                    {
                        corpse = pawn.Corpse,
                        ticksRemaining = 180,
                        revivalCharges = queueChargesRemaining[i],
                        realmDefName = queueRealmNames[i]
                    });
                    queuePawns.RemoveAt(i);
                    queueChargesRemaining.RemoveAt(i);
                    queueRealmNames.RemoveAt(i);
                }
            }

            // Process pending resurrections
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var pr = pending[i];
                if (pr.corpse == null || pr.corpse.Destroyed)
                {
                    pending.RemoveAt(i);
                    continue;
                }

                // Visual: qi orbs circling the corpse
                if (pr.ticksRemaining % 30 == 0 && pr.corpse.Map != null)
                {
                    try {
                        FleckMaker.ThrowSmoke(pr.corpse.DrawPos, pr.corpse.Map, 1f);
                    } catch (System.Exception) { }
                }

                // Smoke fires at 180, 150 and so on down to 30, six times over the wait, before
                // revival.
                pr.ticksRemaining--;
                if (pr.ticksRemaining <= 0)
                {
                    DoResurrection(pr);
                    pending.RemoveAt(i);
                }
            }
        }

        private static void DoResurrection(PendingResurrection pr)
        {
            var corpse = pr.corpse;
            if (corpse == null || corpse.Destroyed) return;

            Pawn pawnToRevive = corpse.InnerPawn;
            if (pawnToRevive == null) return;

            // The map is read from the corpse before revival replaces the corpse with the standing
            // pawn.
            var map = corpse.Map;

            // Standup the pawn
            if (!ResurrectionUtility.TryResurrect(pawnToRevive, new ResurrectionParams())) return;

            // Restore realm and revival charges
            if (!string.IsNullOrEmpty(pr.realmDefName))
            {
                var qb = QiBloodSystem.GetQiBlood(pawnToRevive);
                // Realm and charges are written back only when the revived pawn has qi blood but
                // no realm; otherwise the values already on the pawn stand.
                if (qb != null && qb.realm == null)
                {
                    qb.realm = DefDatabase<WudaoRealmDef>.GetNamed(pr.realmDefName);
                    qb.revivalCharges = pr.revivalCharges;
                }
            }

            // Restore ALL health: heal injuries, regrow missing limbs/organs
            var injuries = pawnToRevive.health.hediffSet.hediffs
                .Where(hed => hed is Hediff_Injury || hed.def == RimWorld.HediffDefOf.BloodLoss)
                .ToList();
            // Every Hediff_Injury goes, including permanent wounds and Hediff_InternalScar, along
            // with blood loss.
            foreach (var injury in injuries)
                pawnToRevive.health.RemoveHediff(injury);
            // Restoring each topmost missing part also brings back the parts below it.
            var missingParts = pawnToRevive.health.hediffSet.GetMissingPartsCommonAncestors().ToList();
            foreach (var part in missingParts)
            {
                if (part.Part != null)
                    pawnToRevive.health.RestorePart(part.Part);
            }

            // Notify
            if (map != null)
            {
                try {
                    FleckMaker.ThrowSmoke(pawnToRevive.DrawPos, map, 3f);
                    FleckMaker.ThrowMicroSparks(pawnToRevive.DrawPos, map);
                    MoteMaker.ThrowText(pawnToRevive.DrawPos, map, "复活!", Color.cyan, 2f);
                } catch (System.Exception) { }
            }

            Messages.Message(
                string.Format("{0} 血窍破碎，封存气血灌注周身，原地复活！（剩余次数：{1}）",
                    pawnToRevive.LabelShort, pr.revivalCharges),
                pawnToRevive, MessageTypeDefOf.PositiveEvent);
        }
    }
}
