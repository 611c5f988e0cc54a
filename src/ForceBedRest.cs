/*
 * Keeps a per-colonist bed-rest flag on each map and hooks it into the game through Harmony
 * patches applied at startup. A toggle added to a colonist's gizmos flips the flag, then either
 * starts a forced lay-down job in the owned or a found bed, or stops all jobs. While the flag is
 * set, a prefix on job starting drops new jobs other than wait, wander and lay-down if the current
 * job is lay-down. The colonist bar draws an icon for flagged colonists. The map component saves
 * the flags as parallel lists of pawn references and values.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using System.Collections.Generic;

namespace ForceBedRest
{
    [StaticConstructorOnStartup]
    public static class ForceBedRestBootstrap
    {
        /// <summary>
        /// Loaded once in the static constructor and shared by the gizmo and the colonist-bar icon.
        /// </summary>
        public static readonly Texture2D Icon;

        static ForceBedRestBootstrap()
        {
            var harmony = new Harmony("openai.forcebedrest");
            // Applies every HarmonyPatch class in this assembly, so the three patch classes below
            // take effect here.
            harmony.PatchAll();

            Icon = ContentFinder<Texture2D>.Get("UI/ForceBedRest", true);
        }
    }

    public class ForceBedRestData : IExposable
    {
        public bool enabled;
        public void ExposeData()
        {
            Scribe_Values.Look(ref enabled, "enabled", false);
        }
    }

    public class ForceBedRestMapComponent : MapComponent
    {
        /// <summary>
        /// Entries are created lazily by GetData. Because the StartJob and DrawIcons patches call
        /// it too, any pawn on the map that starts a job or is drawn gets a disabled entry.
        /// </summary>
        private Dictionary<Pawn, ForceBedRestData> pawnData = new Dictionary<Pawn, ForceBedRestData>();

        // Kept between load passes: saved pawns resolve only in ResolvingCrossRefs.
        private List<Pawn> pawns;
        private List<ForceBedRestData> values;

        public ForceBedRestMapComponent(Map map) : base(map)
        {
        }

        /// <summary>
        /// Never returns null: the first lookup for a pawn stores a disabled entry, so callers that
        /// keep the returned object change the stored state directly.
        /// </summary>
        public ForceBedRestData GetData(Pawn pawn)
        {
            if (!pawnData.TryGetValue(pawn, out ForceBedRestData data))
            {
                data = new ForceBedRestData();
                pawnData[pawn] = data;
            }
            return data;
        }

        public override void ExposeData()
        {
            base.ExposeData();

            // These lists are filled here only when saving; when loading, Scribe_Collections fills
            // them from the save.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                pawns = new List<Pawn>();
                values = new List<ForceBedRestData>();
                foreach (var kv in pawnData)
                {
                    // Null keys are skipped for both lists together, so index i in each list still
                    // describes the same pawn.
                    if (kv.Key != null)
                    {
                        pawns.Add(kv.Key);
                        values.Add(kv.Value);
                    }
                }
            }

            // Pawns are saved as references, so they point at pawns stored elsewhere in the save.
            // Values are saved deep through ForceBedRestData.ExposeData.
            Scribe_Collections.Look(ref pawns, "forceBedRestPawns", LookMode.Reference);
            Scribe_Collections.Look(ref values, "forceBedRestValues", LookMode.Deep);

            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                pawnData = new Dictionary<Pawn, ForceBedRestData>();
                if (pawns != null && values != null)
                {
                    // Pairs the lists index by index and stops at the shorter one. For example, 3
                    // pawns and 2 values give two entries.
                    int count = System.Math.Min(pawns.Count, values.Count);
                    for (int i = 0; i < count; i++)
                    {
                        if (pawns[i] != null)
                        {
                            pawnData[pawns[i]] = values[i];
                        }
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Pawn), "GetGizmos")]
    public static class Patch_GetGizmos
    {
        /// <summary>
        /// Stops and clears every job; if a job is still current afterwards, it ends that job as a
        /// forced interrupt.
        /// </summary>
        private static void ReleasePawn(Pawn pawn)
        {
            if (pawn == null || pawn.jobs == null) return;

            pawn.jobs.StopAll();
            pawn.jobs.ClearQueuedJobs();

            if (pawn.CurJob != null)
            {
                pawn.jobs.EndCurrentJob(JobCondition.InterruptForced, true, true);
            }
        }

        /// <summary>
        /// Prefers the pawn's owned bed and falls back to FindBedFor. If neither gives a bed, it
        /// returns without changing jobs, while the flag stays on.
        /// </summary>
        private static void ForcePawnToBed(Pawn pawn)
        {
            if (pawn == null || pawn.Dead || pawn.Downed) return;

            Building_Bed bed = null;
            if (pawn.ownership != null)
            {
                bed = pawn.ownership.OwnedBed;
            }

            if (bed == null)
            {
                bed = RestUtility.FindBedFor(pawn);
            }

            if (bed == null) return;

            pawn.jobs.StopAll();
            pawn.jobs.ClearQueuedJobs();

            if (pawn.CurJob != null)
            {
                pawn.jobs.EndCurrentJob(JobCondition.InterruptForced, true, true);
            }

            Job job = JobMaker.MakeJob(JobDefOf.LayDown, bed);
            job.forceSleep = true;
            job.playerForced = false;

            // This call also passes through Patch_StartJob, which lets LayDown jobs through.
            pawn.jobs.StartJob(job, JobCondition.InterruptForced);
        }

        /// <summary>
        /// Passes the original gizmos through unchanged, then adds the toggle only for
        /// player-controlled colonists on a map.
        /// </summary>
        public static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> __result, Pawn __instance)
        {
            foreach (var gizmo in __result)
            {
                yield return gizmo;
            }

            if (__instance.IsColonistPlayerControlled && __instance.Map != null)
            {
                var component = __instance.Map.GetComponent<ForceBedRestMapComponent>();
                var data = component.GetData(__instance);

                var toggle = new Command_Toggle();
                toggle.defaultLabel = "Force Bed Rest";
                toggle.defaultDesc = "Force pawn to stay in bed.";
                toggle.icon = ForceBedRestBootstrap.Icon;
                // Both lambdas capture the stored data object, so a click changes the value that
                // is saved.
                toggle.isActive = () => data.enabled;
                toggle.toggleAction = () =>
                {
                    data.enabled = !data.enabled;

                    if (data.enabled)
                    {
                        ForcePawnToBed(__instance);
                    }
                    else
                    {
                        ReleasePawn(__instance);
                    }
                };

                yield return toggle;
            }
        }
    }

    [HarmonyPatch(typeof(Pawn_JobTracker), "StartJob")]
    public static class Patch_StartJob
    {
        public static bool Prefix(Pawn_JobTracker __instance, Job newJob)
        {
            // Traverse reads the tracker's non-public pawn field.
            Pawn pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            if (pawn == null || pawn.Map == null) return true;

            var component = pawn.Map.GetComponent<ForceBedRestMapComponent>();
            var data = component.GetData(pawn);

            // Returning true lets the original StartJob run; returning false skips it.
            if (!data.enabled) return true;

            if (newJob == null) return true;

            // Do not block player-forced self-sleep when releasing or when it is a direct bed job.
            if (newJob.def == JobDefOf.Wait || newJob.def == JobDefOf.GotoWander || newJob.def == JobDefOf.LayDown)
            {
                return true;
            }

            // If already laying down (coming to bed), do not interrupt it.
            if (pawn.CurJob != null && pawn.CurJob.def == JobDefOf.LayDown)
            {
                // For example, a flagged pawn that is lying down and is offered a hauling job
                // keeps its current job, because that job is dropped.
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(ColonistBarColonistDrawer), "DrawIcons")]
    public static class Patch_DrawIcons
    {
        public static void Postfix(Rect rect, Pawn colonist)
        {
            if (colonist == null || colonist.Map == null) return;

            var component = colonist.Map.GetComponent<ForceBedRestMapComponent>();
            var data = component.GetData(colonist);

            if (!data.enabled) return;

            // Places a 16×16 icon 28 px right of and 2 px below the entry's top-left corner.
            Rect iconRect = new Rect(rect.x + 28f, rect.y + 2f, 16f, 16f);
            GUI.DrawTexture(iconRect, ForceBedRestBootstrap.Icon);
        }
    }
}
