/*
 * Tests the bed-rest mod against the stubs: the static constructor loads the mod assembly once and
 * runs its startup code, and each test instance then builds a fresh Map whose components come from
 * the loaded assemblies. The helpers spawn colonists on that map, click their toggle gizmo, and
 * start jobs on them. The tests then check the flag, the resulting CurJob, console output from
 * GUI.DrawTexture, and flags that survive Scribe save and load. Load builds a second instance as
 * the target map and recreates the pawns there with the same ThingIDs, so saved references
 * resolve.
 */
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

public class ModTests
{
    /// <summary>
    /// Haul has no defName and is only ever compared by reference.
    /// </summary>
    static readonly JobDef Haul = new JobDef();
    readonly Map map = new Map();

    /// <summary>
    /// A static constructor runs before the first instance's field initializers, so the mod's
    /// MapComponent types are loaded before any Map is built.
    /// </summary>
    static ModTests()
    {
        Assembly.LoadFrom("Assemblies/ForceBedRest.dll");
        StaticConstructorOnStartupUtility.CallAll();
    }

    Pawn Colonist(string id, Building_Bed bed = null)
    {
        var p = map.Spawn(new Pawn { ThingID = id, IsColonistPlayerControlled = true });
        p.ownership.OwnedBed = bed;
        // Starting on Wait gives each colonist a current job, so tests can tell whether a click
        // replaced it.
        p.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Wait));
        return p;
    }

    Building_Bed Bed() => map.Spawn(new Building_Bed());

    /// <summary>
    /// SingleOrDefault gives null for a pawn without the toggle and throws if a pawn has two.
    /// </summary>
    static Command_Toggle Toggle(Pawn p) => p.GetGizmos().OfType<Command_Toggle>().SingleOrDefault();

    static void Click(Pawn p) => Toggle(p).toggleAction();

    static JobDef Offer(Pawn p, JobDef def)
    {
        p.jobs.StartJob(JobMaker.MakeJob(def));
        // Returns the def that is current after the start, so a patched StartJob that keeps
        // LayDown shows up as LayDown rather than the offered def.
        return p.CurJob.def;
    }

    [Fact]
    public void StartupAppliesPatchesAndLoadsIcon()
    {
        // Names are sorted so the check does not depend on the order in which patches were
        // applied.
        Assert.Equal(new[] { "DrawIcons", "GetGizmos", "StartJob" }, Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
        Assert.Equal("UI/ForceBedRest", Toggle(Colonist("Ann")).icon.name);
    }

    [Fact]
    public void ToggleFollowsGameGizmosOfPlayerColonistsOnMapOnly()
    {
        Assert.Equal(new[] { "Draft", "Force Bed Rest" }, Colonist("Ann").GetGizmos().Cast<Command>().Select(g => g.defaultLabel));
        Assert.Null(Toggle(map.Spawn(new Pawn())));
        // This colonist was never spawned, so its Map is null.
        Assert.Null(Toggle(new Pawn { IsColonistPlayerControlled = true }));
    }

    [Fact]
    public void ToggleOnSendsToOwnedOrFoundBedElseOnlySetsFlag()
    {
        var bed1 = Bed();
        var ann = Colonist("Ann", bed1);
        var cat = Colonist("Cat");
        var dan = Colonist("Dan", bed1);
        dan.Downed = true;
        // At the moment of each click, Cat has no free bed because Ann and Dan both own bed1, and
        // Dan is downed, so both jobs are expected to stay the same objects.
        var jobs = new[] { cat.CurJob, dan.CurJob };
        Click(cat);
        Click(dan);
        var bed2 = Bed();
        var bob = Colonist("Bob");
        Click(ann);
        Click(bob);
        Assert.All(map.things.OfType<Pawn>(), p => Assert.True(Toggle(p).isActive()));
        Assert.Equal(jobs, new[] { cat.CurJob, dan.CurJob });
        Assert.Equal((JobDefOf.LayDown, bed1, true), (ann.CurJob.def, ann.CurJob.targetA, ann.CurJob.forceSleep));
        Assert.Equal((JobDefOf.LayDown, bed2), (bob.CurJob.def, bob.CurJob.targetA));
    }

    [Fact]
    public void FlaggedColonistLyingDownTakesOnlyWaitWanderAndLayDown()
    {
        var ann = Colonist("Ann", Bed());
        var bob = Colonist("Bob");
        Click(ann);
        Click(bob);
        Assert.Equal(JobDefOf.LayDown, Offer(ann, Haul));
        foreach (var def in new[] { JobDefOf.Wait, JobDefOf.GotoWander, JobDefOf.LayDown })
        {
            Assert.Equal(def, Offer(ann, def));
            // Lays Ann down again, because the job just accepted replaced LayDown.
            Offer(ann, JobDefOf.LayDown);
        }
        Assert.Equal(Haul, Offer(bob, Haul));
        Assert.Equal(Haul, Offer(Colonist("Cat"), Haul));
    }

    [Fact]
    public void ToggleOffStopsJobsAndFreesColonist()
    {
        var ann = Colonist("Ann", Bed());
        Click(ann);
        ann.jobs.jobQueue.Add(JobMaker.MakeJob(Haul));
        Click(ann);
        Assert.False(Toggle(ann).isActive());
        Assert.Null(ann.CurJob);
        Assert.Empty(ann.jobs.jobQueue);
        Assert.Equal(Haul, Offer(ann, Haul));
    }

    [Fact]
    public void ColonistBarDrawsIconForFlaggedOnly()
    {
        Colonist("Ann");
        Click(Colonist("Bob"));
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // The stub's DrawIcons is empty, so the single expected line must come from the mod's
        // patch, and only for flagged Bob.
        foreach (Pawn p in map.things) new ColonistBarColonistDrawer().DrawIcons(new Rect(10, 20, 48, 48), p);
        Console.SetOut(console);
        Assert.Equal("GUI.DrawTexture UI/ForceBedRest at (38, 22, 16, 16)", output.ToString().Trim());
    }

    bool[] Load(string path)
    {
        // A new instance gets its own empty map and components, and the colonists are recreated in
        // the same order so the flags line up.
        var loaded = new ModTests();
        foreach (var p in map.things) loaded.Colonist(p.ThingID);
        Scribe.LoadMap(loaded.map, path);
        return loaded.map.things.Select(p => Toggle((Pawn)p).isActive()).ToArray();
    }

    [Fact]
    public void SaveAndLoadKeepFlags()
    {
        Colonist("Ann");
        Click(Colonist("Bob"));
        var path = Path.GetTempFileName();
        Scribe.SaveMap(map, path);
        Assert.Equal(new[] { false, true }, Load(path));
    }

    [Fact]
    public void LoadingPairsUnevenListsAndSkipsUnresolvedPawns()
    {
        Colonist("Ann");
        Colonist("Bob");
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "<m><ForceBedRestMapComponent><forceBedRestPawns><li>Ghost</li><li>Ann</li><li>Bob</li></forceBedRestPawns>"
            + "<forceBedRestValues><li><enabled>true</enabled></li><li><enabled>true</enabled></li></forceBedRestValues></ForceBedRestMapComponent></m>");
        // Ghost matches no ThingID, so the reference resolves to null. Judging by the expected
        // result, Ann receives the second value, and Bob, with no value left over, stays off.
        Assert.Equal(new[] { true, false }, Load(path));
    }
}
