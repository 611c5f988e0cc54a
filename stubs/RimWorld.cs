// Stand-in for the game's RimWorld, not the game: only what the mod and the example use.
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public class Building_Bed : Thing { }

    public class Pawn_Ownership { public Building_Bed OwnedBed; }

    public static class RestUtility
    {
        // A bed on the pawn's map that no other pawn owns.
        public static Building_Bed FindBedFor(Pawn p) =>
            p.Map.things.OfType<Building_Bed>().FirstOrDefault(b => !p.Map.things.OfType<Pawn>().Any(o => o != p && o.ownership?.OwnedBed == b));
    }

    public static class JobDefOf
    {
        public static JobDef LayDown = new JobDef { defName = "LayDown" };
        public static JobDef Wait = new JobDef { defName = "Wait" };
        public static JobDef GotoWander = new JobDef { defName = "GotoWander" };
    }

    public class ColonistBarColonistDrawer
    {
        public void DrawIcons(Rect rect, Pawn colonist) { }
    }
}
