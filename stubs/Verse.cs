// Stand-in for the game's core (Verse): defs, things, pawns, maps, the game and its loop, mods and
// their settings, translations, content. Only what the mod calls, plus the game's own steps that
// the example drives (new game, ticks, GUI frames, saving). Not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public class Def { public string defName = "", label = ""; public override string ToString() => defName; }
    public class ThingDef : Def { }
    public class JobDef : Def { public string reportString = ""; public bool asleep; }

    public class MainButtonDef : Def
    {
        public Type tabWindowClass;
        MainTabWindow tabWindow;
        public MainTabWindow TabWindow => tabWindow ?? (tabWindow = (MainTabWindow)Activator.CreateInstance(tabWindowClass));
    }

    public static class GenTypes
    {
        public static Type GetTypeInAnyAssembly(string name)
            => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);
        public static IEnumerable<Type> AllSubclassesNonAbstract(Type baseType)
            => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => baseType.IsAssignableFrom(t) && t != baseType && !t.IsAbstract);
    }

    public static class DefDatabase<T> where T : Def
    {
        public static readonly List<T> AllDefsListForReading = new List<T>();
    }

    /// <summary>Reads a mod folder as the game does: its About name and id, its MainButtonDefs and its
    /// English Keyed strings.</summary>
    public class ModContentPack
    {
        public readonly string RootDir;
        public string Name = "", PackageId = "";
        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            string about = Path.Combine(rootDir, "About", "About.xml");
            if (File.Exists(about))
            {
                var x = new XmlDocument(); x.Load(about);
                Name = x.DocumentElement["name"]?.InnerText ?? "";
                PackageId = x.DocumentElement["packageId"]?.InnerText ?? "";
            }
            string defs = Path.Combine(rootDir, "Defs");
            if (Directory.Exists(defs))
                foreach (string f in Directory.GetFiles(defs, "*.xml", SearchOption.AllDirectories))
                {
                    var x = new XmlDocument(); x.Load(f);
                    foreach (XmlElement e in x.DocumentElement.GetElementsByTagName("MainButtonDef"))
                        DefDatabase<MainButtonDef>.AllDefsListForReading.Add(new MainButtonDef
                        {
                            defName = e["defName"]?.InnerText, label = e["label"]?.InnerText ?? "",
                            tabWindowClass = GenTypes.GetTypeInAnyAssembly(e["tabWindowClass"]?.InnerText ?? "")
                        });
                }
            LanguageDatabase.LoadKeyed(Path.Combine(rootDir, "Languages", "English", "Keyed"));
        }
    }

    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();
        public static void LoadKeyed(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string f in Directory.GetFiles(folder, "*.xml"))
            {
                var x = new XmlDocument(); x.Load(f);
                foreach (XmlNode n in x.DocumentElement.ChildNodes)
                    if (n is XmlElement e) Keyed[e.Name] = e.InnerText.Replace("\\n", "\n");
            }
        }
    }

    public static class Translator
    {
        /// <summary>The Keyed text for the key, with {0}.. filled from args; an unknown key comes back as itself.</summary>
        public static string Translate(this string key, params object[] args)
            => LanguageDatabase.Keyed.TryGetValue(key, out string text) ? (args.Length > 0 ? string.Format(text, args) : text) : key;
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static string ToStringPercent(this float f) => (f * 100f).ToString("0") + "%";
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
    }

    public static class GenCollection
    {
        public static bool Any<T>(this List<T> list) => list.Count > 0;
    }

    public static class PawnsFinder
    {
        public static List<Pawn> AllMaps_FreeColonists => Find.Maps.SelectMany(m => m.mapPawns.FreeColonists).ToList();
    }

    public static class GenFilePaths
    {
        /// <summary>
        /// Relative folder names here, resolved against the working directory, whereas the game
        /// uses folders under its user data path.
        /// </summary>
        public static string ConfigFolderPath = "Config", SaveDataFolderPath = "Saves";
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => Scribe.SaveToFile(Mod.SettingsFile(GetType()), "SettingsBlock", ExposeData);
    }

    public abstract class Mod
    {
        public readonly ModContentPack Content;
        ModSettings settings;
        protected Mod(ModContentPack content) { Content = content; }
        internal string SettingsFile(Type t) => Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + Content.PackageId.Replace('.', '_') + "_" + t.Name + ".xml");
        /// <summary>The settings object, read from the config folder on first use.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (settings == null)
            {
                settings = new T { Mod = this };
                Scribe.LoadFromFile(SettingsFile(typeof(T)), settings.ExposeData);
            }
            return (T)settings;
        }
        public void WriteSettings() => settings?.Write();
        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    /// <summary>The game's mod settings page: draws the mod's page and writes its settings on close.</summary>
    public class Dialog_ModSettings : Window
    {
        readonly Mod mod;
        public Dialog_ModSettings(Mod mod) { this.mod = mod; doCloseButton = true; forcePause = true; absorbInputAroundWindow = true; }
        public override Vector2 InitialSize => new Vector2(900f, 700f);
        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0, 0, inRect.width, 35f), mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect(0, 40f, inRect.width, inRect.height - 40f));
        }
        public override void PreClose() => mod.WriteSettings();
    }

    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();
        public static void Error(string text) { Messages.Add(text); Console.WriteLine("[error] " + text); }
    }

    public static class LongEventHandler
    {
        static readonly Queue<Action> queue = new Queue<Action>();
        /// <summary>
        /// doAsynchronously, textKey and the UI flags are ignored. The action runs on the calling
        /// thread only when RunQueued drains the queue, and with no exception handler its exception
        /// propagates out of RunQueued.
        /// </summary>
        public static void QueueLongEvent(Action action, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler,
            bool showExtraUIInfo = true, bool forceHideUI = false, Action callback = null)
            => queue.Enqueue(() =>
            {
                try { action(); }
                catch (Exception e) { if (exceptionHandler == null) throw; exceptionHandler(e); }
                callback?.Invoke();
            });
        /// <summary>Runs the queued events, as the game does between frames.</summary>
        public static void RunQueued() { while (queue.Count > 0) queue.Dequeue()(); }
    }

    public static class Rand
    {
        public static System.Random Source = new System.Random(1);
        public static float Value => (float)Source.NextDouble();
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
    }

    public static class ContentFinder<T> where T : class
    {
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        /// <summary>The game's art is not here: each path gives a blank 8×8 placeholder texture named by it.</summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            // Any path, even one with no file behind it, gives a texture here. reportFailure is
            // ignored, so no error is logged, and a T other than Texture2D gives null.
            if (!cache.TryGetValue(itemPath, out Texture2D t)) cache[itemPath] = t = new Texture2D(8, 8) { name = itemPath };
            return t as T;
        }
    }

    public struct Rot4 { public int AsInt; public static Rot4 South => new Rot4 { AsInt = 2 }; }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public bool IsValid => Thing != null;
    }

    public class Stance { }
    public class Stance_Busy : Stance { public LocalTargetInfo focusTarg; }

    public class Thing : IExposable
    {
        public int thingIDNumber;
        public ThingDef def = new ThingDef();
        public string label = "";
        public Map spawnedMap;
        /// <summary>Where the map camera shows the thing on screen (the stand-in has no camera).</summary>
        public Vector2 screenPosition;
        public virtual Map Map => spawnedMap;
        public bool Spawned => spawnedMap != null;
        public virtual string LabelShort => label;
        public string LabelCap => label.CapitalizeFirst();
        public override string ToString() => LabelShort + thingIDNumber;
        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref label, "label");
            Scribe_Values.Look(ref def.defName, "def");
            Scribe_Values.Look(ref screenPosition, "screenPosition");
        }
    }

    public class ThingWithComps : Thing { }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
        public bool dessicated;
        public bool IsDessicated() => dessicated;
        public override string LabelShort => "corpse of " + InnerPawn?.LabelShort;
    }

    public class RaceProperties { public bool Humanlike = true; }
    public class Job { public JobDef def; public Job(JobDef def) { this.def = def; } }
    public class JobDriver
    {
        public Job job;
        public bool asleep;
        public string GetReport() => job?.def.reportString ?? "";
    }
    public class Pawn_JobTracker
    {
        public Job curJob;
        public JobDriver curDriver;
        public void StartJob(JobDef def) { curJob = def == null ? null : new Job(def); curDriver = def == null ? null : new JobDriver { job = curJob, asleep = def.asleep }; }
    }
    public class Pawn_MindState { public bool IsIdle; }
    public class Pawn_StanceTracker { public Stance curStance = new Stance(); }
    public class Need { public float CurLevelPercentage = 1f; }
    public class Pawn_NeedsTracker { public Need food = new Need(), rest = new Need(), mood = new Need(); }
    public class SummaryHealthHandler { public float SummaryHealthPercent = 1f; }
    public class Pawn_HealthTracker { public SummaryHealthHandler summaryHealth = new SummaryHealthHandler(); public bool Downed; }
    public class Pawn_EquipmentTracker { public ThingWithComps Primary; }
    public class Pawn_CarryTracker { public Thing CarriedThing; }
    public class Pawn_DraftController { public bool Drafted; }
    public class Pawn_ApparelTracker
    {
        public readonly List<Apparel> WornApparel = new List<Apparel>();
        /// <summary>
        /// Only adds the item if it is not already worn. dropReplacedApparel and locked are
        /// ignored, and nothing worn in the same layers is taken off, unlike in the game.
        /// </summary>
        public void Wear(Apparel a, bool dropReplacedApparel = true, bool locked = false) { if (!WornApparel.Contains(a)) WornApparel.Add(a); }
    }

    public class Pawn : ThingWithComps
    {
        public Faction factionInt;
        public bool prisoner, dead, inspired, burning, aggroMental;
        public string mentalState;
        public Corpse corpse;
        public Building_Bed bed;
        public RimWorld.Planet.Caravan caravan;
        public RaceProperties RaceProps = new RaceProperties();
        public Pawn_JobTracker jobs = new Pawn_JobTracker();
        public Pawn_MindState mindState = new Pawn_MindState();
        public Pawn_StanceTracker stances = new Pawn_StanceTracker();
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public Pawn_CarryTracker carryTracker = new Pawn_CarryTracker();
        public Pawn_DraftController drafter = new Pawn_DraftController();
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public Faction Faction => factionInt;
        public bool IsColonist => Faction == Faction.OfPlayer && RaceProps.Humanlike && !prisoner;
        public bool Dead => dead;
        public bool Downed => health.Downed;
        public bool Drafted => drafter.Drafted;
        public bool InMentalState => mentalState != null;
        public bool InAggroMentalState => InMentalState && aggroMental;
        public bool Inspired => inspired;
        public bool IsBurning() => burning;
        public Job CurJob => jobs.curJob;
        public Corpse Corpse => dead ? corpse : null;
        public string NameShortColored => LabelShort;
        public override Map Map => spawnedMap;

        /// <summary>Kills the pawn: a corpse is left where it stood, or none if it was not on a map.</summary>
        public void Kill()
        {
            dead = true;
            corpse = new Corpse { InnerPawn = this, thingIDNumber = thingIDNumber + 100000, label = "corpse", screenPosition = screenPosition };
            if (Spawned) { Map.listerThings.Add(corpse); corpse.spawnedMap = Map; Map.mapPawns.Remove(this); spawnedMap = null; }
        }

        /// <summary>
        /// Saves a flat summary of the pawn rather than its trackers. On load, the job, apparel,
        /// weapon and bed are rebuilt as new objects from their saved names, and the faction is
        /// either the player's or none.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            bool player = Faction == Faction.OfPlayer, humanlike = RaceProps.Humanlike, drafted = Drafted, downed = Downed;
            bool asleep = jobs.curDriver?.asleep ?? false, idle = mindState.IsIdle;
            string job = CurJob?.def.defName;
            List<string> worn = apparel.WornApparel.Select(a => a.def.defName).ToList();
            string weapon = equipment.Primary?.label;
            bool inBed = bed != null, medicalBed = bed?.Medical ?? false;
            Scribe_Values.Look(ref needs.food.CurLevelPercentage, "food", 1f);
            Scribe_Values.Look(ref needs.rest.CurLevelPercentage, "rest", 1f);
            Scribe_Values.Look(ref needs.mood.CurLevelPercentage, "mood", 1f);
            Scribe_Values.Look(ref health.summaryHealth.SummaryHealthPercent, "summaryHealth", 1f);
            Scribe_Values.Look(ref weapon, "weapon");
            Scribe_Values.Look(ref inBed, "inBed");
            Scribe_Values.Look(ref medicalBed, "medicalBed");
            Scribe_Values.Look(ref player, "player");
            Scribe_Values.Look(ref humanlike, "humanlike", true);
            Scribe_Values.Look(ref prisoner, "prisoner");
            Scribe_Values.Look(ref drafted, "drafted");
            Scribe_Values.Look(ref downed, "downed");
            Scribe_Values.Look(ref inspired, "inspired");
            Scribe_Values.Look(ref burning, "burning");
            Scribe_Values.Look(ref mentalState, "mentalState");
            Scribe_Values.Look(ref aggroMental, "aggroMental");
            Scribe_Values.Look(ref idle, "idle");
            Scribe_Values.Look(ref job, "job");
            Scribe_Collections.Look(ref worn, "apparel", LookMode.Value);
            if (Scribe.mode != LoadSaveMode.LoadingVars) return;
            factionInt = player ? Faction.OfPlayer : null;
            RaceProps.Humanlike = humanlike;
            drafter.Drafted = drafted;
            health.Downed = downed;
            mindState.IsIdle = idle;
            jobs.StartJob(JobDefOf.Named(job));
            foreach (string d in worn ?? new List<string>()) apparel.Wear(Apparel.Make(d));
            if (weapon != null) equipment.Primary = new ThingWithComps { label = weapon };
            if (inBed) bed = new Building_Bed { Medical = medicalBed };
        }
    }

    public enum ThingRequestGroup { Corpse }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
        public void Add(Thing t) => AllThings.Add(t);
        /// <summary>
        /// The group argument is ignored here: every corpse on the map is returned, whatever group
        /// is asked for.
        /// </summary>
        public List<Thing> ThingsInGroup(ThingRequestGroup g) => AllThings.Where(t => t is Corpse).ToList();
    }

    public class MapPawns
    {
        readonly List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> AllPawns => pawns.ToList();
        public List<Pawn> AllPawnsSpawned => pawns.Where(p => p.Spawned).ToList();
        public List<Pawn> FreeColonists => pawns.Where(p => p.IsColonist && !p.Dead).ToList();
        public void Add(Pawn p) { if (!pawns.Contains(p)) pawns.Add(p); }
        public void Remove(Pawn p) => pawns.Remove(p);
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;
        protected MapComponent(Map map) { this.map = map; }
        public virtual void MapComponentTick() { }
        public virtual void FinalizeInit() { }
        public virtual void ExposeData() { }
    }

    public class Map : IExposable
    {
        public int uniqueID;
        public bool IsPlayerHome = true;
        public MapPawns mapPawns = new MapPawns();
        public ListerThings listerThings = new ListerThings();
        public List<MapComponent> components = new List<MapComponent>();
        /// <summary>As the game does, one instance of every MapComponent subclass found in the loaded assemblies.</summary>
        public void FillComponents()
        {
            foreach (Type t in GenTypes.AllSubclassesNonAbstract(typeof(MapComponent)))
                if (!components.Any(c => c.GetType() == t)) components.Add((MapComponent)Activator.CreateInstance(t, this));
        }
        public void SpawnPawn(Pawn p) { p.spawnedMap = this; mapPawns.Add(p); }
        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Values.Look(ref IsPlayerHome, "isPlayerHome", true);
            if (Scribe.mode == LoadSaveMode.LoadingVars) FillComponents();
            foreach (MapComponent c in components)
                Scribe.In(Scribe.mode == LoadSaveMode.Saving ? Scribe.Write(c.GetType().Name) : Scribe.Find(c.GetType().Name) ?? Scribe.Write(c.GetType().Name), c.ExposeData);
        }
    }

    public class TickManager
    {
        public int ticksGameInt;
        public int TicksGame => ticksGameInt;
        /// <summary>One game tick: the world's components, then each map's.</summary>
        public void DoSingleTick()
        {
            // Only world and map components tick here; things, pawns and game components are not
            // ticked, unlike the game's tick.
            ticksGameInt++;
            Game g = Current.Game;
            foreach (WorldComponent c in g.World.components) c.WorldComponentTick();
            foreach (Map m in g.Maps) foreach (MapComponent c in m.components) c.MapComponentTick();
        }
    }

    public class Game
    {
        public World World;
        public List<Map> Maps = new List<Map>();
        public Map CurrentMap;
        public TickManager tickManager = new TickManager();
        public int nextThingId = 1;

        /// <summary>A new game: a world and one map, each with its components, then FinalizeInit.</summary>
        public static Game NewGame()
        {
            var g = new Game();
            Current.Game = g;
            Find.Selector = new Selector();
            g.World = new World();
            g.World.FillComponents();
            var map = new Map { uniqueID = 0 };
            map.FillComponents();
            g.Maps.Add(map);
            g.CurrentMap = map;
            foreach (WorldComponent c in g.World.components) c.FinalizeInit(false);
            foreach (MapComponent c in map.components) c.FinalizeInit();
            return g;
        }

        public void Save(string path) => Scribe.SaveToFile(path, "savegame", Expose);

        /// <summary>Loads a game saved by Save as a fresh game: new components read their data back.</summary>
        public static Game Load(string path)
        {
            foreach (Window w in Find.WindowStack.Windows.ToList()) Find.WindowStack.TryRemove(w, false);
            var g = new Game();
            Current.Game = g;
            Find.Selector = new Selector();
            g.World = new World();
            Scribe.LoadFromFile(path, g.Expose);
            g.CurrentMap = g.Maps.FirstOrDefault();
            foreach (WorldComponent c in g.World.components) c.FinalizeInit(true);
            foreach (Map m in g.Maps) foreach (MapComponent c in m.components) c.FinalizeInit();
            return g;
        }

        void Expose()
        {
            Scribe_Values.Look(ref tickManager.ticksGameInt, "ticksGame");
            Scribe_Values.Look(ref nextThingId, "nextThingId");
            Scribe_Deep.Look(ref World, "world");
            Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
            if (Maps == null) Maps = new List<Map>();
            // Pawns: map index (-1 in the world), caravan index, dead.
            var pawns = new List<Pawn>(); var where = new List<string>();
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                for (int i = 0; i < Maps.Count; i++)
                {
                    foreach (Pawn p in Maps[i].mapPawns.AllPawns) { pawns.Add(p); where.Add("map " + i); }
                    foreach (Corpse c in Maps[i].listerThings.ThingsInGroup(ThingRequestGroup.Corpse)) { pawns.Add(c.InnerPawn); where.Add("corpse " + i); }
                }
                foreach (Pawn p in World.worldPawns.AllPawnsAlive) { pawns.Add(p); where.Add("world"); }
                for (int i = 0; i < World.worldObjects.Caravans.Count; i++)
                    foreach (Pawn p in World.worldObjects.Caravans[i].PawnsListForReading) { pawns.Add(p); where.Add("caravan " + i); }
            }
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
            Scribe_Collections.Look(ref where, "pawnPlaces", LookMode.Value);
            if (Scribe.mode != LoadSaveMode.LoadingVars || pawns == null) return;
            for (int i = 0; i < pawns.Count; i++)
            {
                string[] w = where[i].Split(' ');
                int n = w.Length > 1 ? int.Parse(w[1]) : 0;
                if (w[0] == "map") Maps[n].SpawnPawn(pawns[i]);
                else if (w[0] == "corpse") { Maps[n].SpawnPawn(pawns[i]); pawns[i].Kill(); }
                else if (w[0] == "world") World.worldPawns.Add(pawns[i]);
                else World.worldObjects.CaravanAt(n).AddPawn(pawns[i]);
            }
        }
    }

    public static class Current { public static Game Game; }

    public static class Find
    {
        public static WindowStack WindowStack = new WindowStack();
        public static Selector Selector = new Selector();
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static List<Map> Maps => Current.Game.Maps;
        public static TickManager TickManager => Current.Game.tickManager;
        public static World World => Current.Game.World;
        public static WorldObjectsHolder WorldObjects => World.worldObjects;
        public static WorldPawns WorldPawns => World.worldPawns;
    }

    public static class CameraJumper
    {
        /// <summary>The last thing the camera jumped to (the stand-in has no camera).</summary>
        public static object LastTarget;
        public static void TryJump(Thing t) => LastTarget = t;
        public static void TryJumpAndSelect(object target)
        {
            LastTarget = target;
            Find.Selector.ClearSelection();
            Find.Selector.Select(target);
        }
    }

    /// <summary>The game's loop, as the example and tests drive it.</summary>
    public static class Root
    {
        public static void Tick(int n) { for (int i = 0; i < n; i++) Find.TickManager.DoSingleTick(); }

        /// <summary>One frame: the input pass (windows, then the map's clicks and drag box if the
        /// event is still unused), a repaint pass that is logged, window updates and queued events.
        /// Returns the frame's draw log.</summary>
        public static List<string> Frame(UnityEngine.Event input)
        {
            GuiState.Lines.Clear();
            if (input != null)
            {
                Event.current = input;
                GuiState.Logging = false;
                Find.WindowStack.WindowStackOnGUI();
                if (input.type != EventType.Used && input.isMouse) Find.Selector.HandleMapInput(input);
            }
            Event.current = new Event(EventType.Repaint) { screenMouse = input?.screenMouse ?? Vector2.zero };
            GuiState.Logging = true;
            Find.WindowStack.WindowStackOnGUI();
            GuiState.Logging = false;
            Find.WindowStack.WindowsUpdate();
            LongEventHandler.RunQueued();
            return GuiState.Lines.ToList();
        }
    }
}
