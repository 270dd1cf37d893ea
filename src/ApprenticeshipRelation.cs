/*
 * Keeps a map from each student pawn to one master and turns the realm gap between them into a
 * training multiplier. The map is a static dictionary, so every caller shares it; the nested game
 * component saves it with the game and empties it for each new or loaded game. OnMasterDied and
 * OnStudentDied remove entries, and a master's death also gives each of that master's students an
 * ally-death memory.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Wudao
{
    public static class ApprenticeshipRelation
    {
        private static Dictionary<Pawn, Pawn> apprenticeships = new Dictionary<Pawn, Pawn>();
        public static void SetMaster(Pawn student, Pawn master)
        {
            if (student == null || master == null) return;
            // Assigning overwrites any earlier entry, so a student has at most one master.
            apprenticeships[student] = master;
        }
        public static Pawn GetMaster(Pawn student)
        {
            if (student == null) return null;
            apprenticeships.TryGetValue(student, out Pawn master);
            return master;
        }
        public static void RemoveApprenticeship(Pawn student)
        {
            apprenticeships.Remove(student);
        }
        public static float GetApprenticeTrainingBonus(Pawn student)
        {
            Pawn master = GetMaster(student);
            if (master == null || master.Dead) return 1f;
            Hediff_QiBlood masterQi = QiBloodSystem.GetQiBlood(master);
            if (masterQi?.realm == null) return 1f;
            Hediff_QiBlood studentQi = QiBloodSystem.GetQiBlood(student);
            int realmOrderDiff = masterQi.realm.order;
            if (studentQi?.realm != null) realmOrderDiff -= studentQi.realm.order;
            // A student with no realm counts as order 0. Master order 4 and student order 1 give 1
            // + 3 × 0.2 = 1.6. The same master with a realmless student gives 1.8. A master two
            // orders below the student gives 0.6.
            return 1f + realmOrderDiff * 0.2f;
        }

        // Called when a dead pawn is processed — check if they were someone's master
        public static void OnMasterDied(Pawn master)
        {
            // Students are gathered first because removing keys from the dictionary while
            // enumerating it would throw.
            var students = new List<Pawn>();
            foreach (var kvp in apprenticeships)
            {
                if (kvp.Value == master) students.Add(kvp.Key);
            }
            foreach (var student in students)
            {
                RemoveApprenticeship(student);
                // Student gets negative thought
                student.needs?.mood?.thoughts.memories.TryGainMemory(RimWorld.ThoughtDefOf.WitnessedDeathAlly);
            }
        }

        // Called when a student dies — clean up their record
        public static void OnStudentDied(Pawn student)
        {
            apprenticeships.Remove(student);
        }

        public class GameComponent_Apprenticeship : GameComponent
        {
            public GameComponent_Apprenticeship(Game game) { apprenticeships.Clear(); }

            public override void ExposeData()
            {
                var students = new List<Pawn>(apprenticeships.Keys);
                var masters = new List<Pawn>(apprenticeships.Values);
                Scribe_Collections.Look(ref students, "students", LookMode.Reference);
                Scribe_Collections.Look(ref masters, "masters", LookMode.Reference);
                if (Scribe.mode != LoadSaveMode.ResolvingCrossRefs || students == null || masters == null) return;
                apprenticeships.Clear();
                for (int i = 0; i < students.Count && i < masters.Count; i++)
                    if (students[i] != null && masters[i] != null) apprenticeships[students[i]] = masters[i];
            }
        }
    }
}
