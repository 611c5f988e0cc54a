// Stand-in for the game's Verse, not the game: only what the mod and the example use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public static class StaticConstructorOnStartupUtility
    {
        public static IEnumerable<Type> AllTypes => AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes());

        public static void CallAll()
        {
            foreach (var t in AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }
    }

    public static class ContentFinder<T> where T : class
    {
        // Reads Textures/<itemPath>.png below the mod folder, the current directory.
        public static T Get(string itemPath, bool reportFailure = true)
        {
            // This stub only checks that the file exists and returns a Texture2D carrying just the
            // path as its name, while the game looks textures up in loaded mod content.
            if (File.Exists($"Textures/{itemPath}.png")) return new Texture2D { name = itemPath } as T;
            if (reportFailure) Console.Error.WriteLine($"Could not load {typeof(T).Name} at {itemPath}");
            return null;
        }
    }

    public interface IExposable { void ExposeData(); }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs }

    public enum LookMode { Deep, Reference }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;
        internal static Map map;

        public static void SaveMap(Map map, string path) => ExposeComponents(map, LoadSaveMode.Saving, new XElement("map")).Save(path);

        public static void LoadMap(Map map, string path) => ExposeComponents(map, LoadSaveMode.ResolvingCrossRefs, ExposeComponents(map, LoadSaveMode.LoadingVars, XElement.Load(path)));

        static XElement ExposeComponents(Map map, LoadSaveMode mode, XElement root)
        {
            Scribe.map = map;
            Scribe.mode = mode;
            foreach (var c in map.components)
            {
                string name = c.GetType().Name;
                node = root.Element(name) ?? new XElement(name);
                if (mode == LoadSaveMode.Saving) root.Add(node);
                c.ExposeData();
            }
            Scribe.mode = LoadSaveMode.Inactive;
            return root;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default(T))
        {
            // This stub always writes the value, even when it equals defaultValue, while the
            // game's Scribe_Values.Look skips such values unless forced.
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.node.Add(new XElement(label, value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.node.Element(label) is XElement e ? (T)Convert.ChangeType(e.Value, typeof(T)) : defaultValue;
        }
    }

    public static class Scribe_Collections
    {
        // Saves Deep items through their ExposeData and references as ThingIDs, resolved in a later pass.
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode)
        {
            var parent = Scribe.node;
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                var e = new XElement(label);
                parent.Add(e);
                foreach (T item in list)
                {
                    e.Add(Scribe.node = new XElement("li"));
                    if (lookMode == LookMode.Reference) Scribe.node.Value = ((Thing)(object)item).ThingID;
                    else ((IExposable)item).ExposeData();
                }
            }
            else if (Scribe.mode == (lookMode == LookMode.Reference ? LoadSaveMode.ResolvingCrossRefs : LoadSaveMode.LoadingVars))
            {
                list = parent.Element(label)?.Elements("li").Select(li =>
                {
                    if (lookMode == LookMode.Reference) return (T)(object)Scribe.map.things.FirstOrDefault(t => t.ThingID == li.Value);
                    var item = (T)Activator.CreateInstance(typeof(T));
                    Scribe.node = li;
                    ((IExposable)item).ExposeData();
                    return item;
                }).ToList();
            }
            Scribe.node = parent;
        }
    }

    public class Map
    {
        public List<Thing> things = new List<Thing>();
        public List<MapComponent> components;

        public Map()
        {
            components = StaticConstructorOnStartupUtility.AllTypes.Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract)
                .Select(t => (MapComponent)Activator.CreateInstance(t, this)).ToList();
        }

        public T Spawn<T>(T thing) where T : Thing
        {
            thing.Map = this;
            things.Add(thing);
            return thing;
        }

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;
        public MapComponent(Map map) { this.map = map; }
        public virtual void ExposeData() { }
    }

    public class Thing
    {
        public string ThingID;
        public Map Map;
        public override string ToString() => ThingID;
    }

    public class Pawn : Thing
    {
        public Pawn_JobTracker jobs;
        public Pawn_Ownership ownership = new Pawn_Ownership();
        public bool Dead, Downed, IsColonistPlayerControlled;
        public Job CurJob => jobs.curJob;

        public Pawn() { jobs = new Pawn_JobTracker(this); }

        /// <summary>
        /// This stub yields only a Draft command, while the game's pawn yields many gizmos that
        /// depend on its state.
        /// </summary>
        public virtual IEnumerable<Gizmo> GetGizmos() => new Gizmo[] { new Command { defaultLabel = "Draft" } };
    }

    public abstract class Gizmo { }

    public class Command : Gizmo
    {
        public string defaultLabel, defaultDesc;
        public Texture2D icon;
    }

    public class Command_Toggle : Command
    {
        public Func<bool> isActive;
        public Action toggleAction;
    }
}
