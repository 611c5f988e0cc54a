// Plays the game's part: loads the mod from Assemblies/ and drives each of its jobs. Run from the repo root.
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

// The mod must be loaded before CallAll, which only runs static constructors of types already in
// the app domain, and before any Map is built, since a Map picks up its MapComponent types from
// loaded assemblies.
Assembly.LoadFrom("Assemblies/ForceBedRest.dll");
StaticConstructorOnStartupUtility.CallAll();
Console.WriteLine("1. Patched: " + string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.Name)));

var map = new Map();
var bed1 = map.Spawn(new Building_Bed { ThingID = "Bed1" });
// Wolf is not player-controlled, so it is listed without the toggle, and Click and Show are never
// used on it.
var pawns = new[] { "Ann", "Bob", "Cat", "Dan", "Wolf" }.Select(id => map.Spawn(new Pawn { ThingID = id, IsColonistPlayerControlled = id != "Wolf" })).ToArray();
var (ann, bob, cat, dan) = (pawns[0], pawns[1], pawns[2], pawns[3]);
// Ann and Dan share Bed1, so FindBedFor gives Cat no bed until Bed2 is spawned, and after that it
// gives Bob Bed2.
ann.ownership.OwnedBed = dan.ownership.OwnedBed = bed1;
dan.Downed = true;
var haul = new JobDef { defName = "Haul" };
// Everyone starts on Wait, so each Show line has a job to compare against.
foreach (var p in pawns) p.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Wait));

Console.WriteLine("2. Gizmos:");
foreach (var p in pawns) Console.WriteLine($"  {p}: " + string.Join(", ", p.GetGizmos().Cast<Command>().Select(c => $"{c.defaultLabel} {c.icon?.name}")));

Console.WriteLine("3. Toggle on (Cat finds no free bed, Bed2 is built, Dan is downed):");
Click(cat);
map.Spawn(new Building_Bed { ThingID = "Bed2" });
Click(bob);
Click(ann);
Click(dan);

Console.WriteLine("4. Offered jobs:");
Offer(ann, haul);
Offer(cat, haul);
Offer(ann, JobDefOf.GotoWander);

Console.WriteLine("5. Toggle off:");
ann.jobs.jobQueue.Add(JobMaker.MakeJob(haul));
Click(ann);
Offer(ann, haul);

Console.WriteLine("6. Colonist bar:");
DrawBar(map);

var path = Path.GetTempFileName();
Scribe.SaveMap(map, path);
var loaded = new Map();
// The new pawns keep the old ThingIDs and are spawned before LoadMap, because saved references are
// resolved by ThingID against the map's things.
foreach (var p in pawns) loaded.Spawn(new Pawn { ThingID = p.ThingID, IsColonistPlayerControlled = p.IsColonistPlayerControlled });
Scribe.LoadMap(loaded, path);
Console.WriteLine($"7. Saved to {path}, loaded into a new map:");
DrawBar(loaded);

// First throws for a pawn that has no toggle.
static Command_Toggle Toggle(Pawn p) => p.GetGizmos().OfType<Command_Toggle>().First();

// CurJob is read with ?. because toggling off can leave the pawn with no current job.
static void Show(Pawn p, string what) => Console.WriteLine($"  {p} {what}: flag {Toggle(p).isActive()}, job {p.CurJob?.def.defName} {p.CurJob?.targetA} sleep {p.CurJob?.forceSleep}, queue {p.jobs.jobQueue.Count}");

static void Click(Pawn p)
{
    Toggle(p).toggleAction();
    Show(p, "clicked");
}

static void Offer(Pawn p, JobDef def)
{
    p.jobs.StartJob(JobMaker.MakeJob(def));
    Show(p, "offered " + def.defName);
}

static void DrawBar(Map map)
{
    foreach (var p in map.things.OfType<Pawn>().Where(p => p.IsColonistPlayerControlled))
    {
        Console.WriteLine($"  {p}:");
        new ColonistBarColonistDrawer().DrawIcons(new Rect(0, 0, 48, 48), p);
    }
}
