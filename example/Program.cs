// The game's part, and no more: loads the mod from its folder as the game does, starts a game with
// pawns and replays a script of ticks, windows and input, printing each frame's draw log and state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace PortraitModExample
{
    /// <summary>
    /// Holds the loaded mod and a table of pawns by name. Lines go through Step, or a whole file
    /// through Run. Each step either changes game state directly or turns into a synthetic input
    /// event for Root.Frame. Everything it reports goes to Output and, unless Quiet is set, to the
    /// console.
    /// </summary>
    public class ScriptRunner
    {
        public readonly Mod Mod;
        public readonly Assembly ModAssembly;
        public readonly string ImagesFolder, WorkFolder;
        /// <summary>
        /// Every line passed to Say is kept here in order, even when Quiet keeps it off the
        /// console, so a caller can check a run's text afterwards.
        /// </summary>
        public readonly List<string> Output = new List<string>();
        /// <summary>
        /// PrintFrames controls only the frame header and draw log that Frame writes. The script
        /// step "frames on" sets it, and any other word after "frames" clears it.
        /// </summary>
        public bool PrintFrames = true, Quiet;
        /// <summary>
        /// Keyed by each pawn's LabelShort, so a later pawn with the same name replaces the earlier
        /// entry. The newgame and load steps empty it because its Pawn objects belong to the
        /// previous game.
        /// </summary>
        readonly Dictionary<string, Pawn> pawns = new Dictionary<string, Pawn>();
        /// <summary>
        /// Script numbers are parsed with the invariant culture, so "1.5" reads the same whatever
        /// the system locale is.
        /// </summary>
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        /// <summary>Loads the mod as the game does: its content pack, its Mod class (which reads its
        /// settings from the config folder) and every [StaticConstructorOnStartup] class.</summary>
        public ScriptRunner(string modFolder, string imagesFolder, string workFolder)
        {
            ImagesFolder = Path.GetFullPath(imagesFolder);
            WorkFolder = Path.GetFullPath(workFolder);
            // These three paths send every file a run writes, including the mod's config and
            // saves, into the work folder.
            Application.persistentDataPath = Path.Combine(WorkFolder, "data");
            GenFilePaths.ConfigFolderPath = Path.Combine(WorkFolder, "Config");
            GenFilePaths.SaveDataFolderPath = Path.Combine(WorkFolder, "Saves");
            Directory.CreateDirectory(Application.persistentDataPath);
            Directory.CreateDirectory(ImagesFolder);
            // A host that already references the mod (the tests) gets that copy; the example loads it from the mod folder.
            try { ModAssembly = Assembly.Load("PortraitMod"); }
            catch (FileNotFoundException) { ModAssembly = Assembly.LoadFrom(Path.Combine(modFolder, "Assemblies", "PortraitMod.dll")); }
            var content = new ModContentPack(modFolder);
            // Takes the first non-abstract Mod subclass, and First throws if there is none.
            // Activator passes the content pack as the only constructor argument, so that type
            // needs a constructor taking a ModContentPack.
            Type modType = ModAssembly.GetTypes().First(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract);
            Mod = (Mod)Activator.CreateInstance(modType, content);
            // These static constructors run after the Mod instance exists. RunClassConstructor
            // runs each one at most once per process, so a second ScriptRunner in the same process
            // does not rerun them.
            foreach (Type t in ModAssembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }

        void Say(string s) { Output.Add(s); if (!Quiet) Console.WriteLine(s); }
        float F(string s) => float.Parse(s, inv);
        public Pawn P(string name) => pawns[name];

        /// <summary>
        /// Lines run in file order. A step that throws stops the rest of the script.
        /// </summary>
        public void Run(string scriptPath) { foreach (string line in File.ReadAllLines(scriptPath)) Step(line); }

        /// <summary>Runs one script line; see example/sample.script for every step.</summary>
        public void Step(string line)
        {
            // "$images" is replaced anywhere in the line by the full images folder, so later steps
            // can name files that image steps wrote.
            line = line.Replace("$images", ImagesFolder).Trim();
            // Blank lines and # comments return before the echo, so they never show up in Output.
            if (line.Length == 0 || line.StartsWith("#")) return;
            Say("> " + line);
            // w holds the space-separated words with empty runs dropped. rest keeps everything
            // after the first word with its inner spacing, which lets "type" send spaces. For
            // example, "type a b" sends three KeyDown frames: a, space, b.
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            switch (w[0])
            {
                // image NAME W H [HEX]: the sizes go through F and are then truncated, so "64.9"
                // gives 64.
                case "image": MakeImage(Path.Combine(ImagesFolder, w[1]), (int)F(w[2]), (int)F(w[3]), w.Length > 4 ? w[4] : "FF8040"); break;
                case "newgame": Game.NewGame(); pawns.Clear(); break;
                case "pawn": AddPawn(w); break;
                // Replaces the whole selection with one pawn. An unknown name throws from the
                // dictionary lookup in P.
                case "select": Find.Selector.ClearSelection(); Find.Selector.Select(P(w[1])); break;
                case "tick": Root.Tick(int.Parse(w[1])); break;
                case "settings":
                    // "settings open" always adds a new dialog. Any other word closes an open
                    // Dialog_ModSettings, or does nothing if none is open.
                    if (w[1] == "open") Find.WindowStack.Add(new Dialog_ModSettings(Mod));
                    else Find.WindowStack.WindowOfType<Dialog_ModSettings>()?.Close();
                    break;
                case "tab":
                    // Opens the tab window of the first main button def, in database order, that
                    // has a tab window class.
                    Find.WindowStack.Add(DefDatabase<MainButtonDef>.AllDefsListForReading.First(d => d.tabWindowClass != null).TabWindow);
                    break;
                // Matches windows by their class's short name and closes the last match in the
                // stack's list. No match does nothing.
                case "close": Find.WindowStack.Windows.LastOrDefault(x => x.GetType().Name == w[1])?.Close(); break;
                case "frame": Frame(null); break;
                // The press and the release go out as two separate frames, as they would arrive in
                // the game. clickCount is 2 for doubleclick, and button 1 is used for rightclick.
                case "click": Frame(Mouse(EventType.MouseDown, w, 0, 1)); Frame(Mouse(EventType.MouseUp, w, 0, 1)); break;
                case "doubleclick": Frame(Mouse(EventType.MouseDown, w, 0, 2)); Frame(Mouse(EventType.MouseUp, w, 0, 2)); break;
                case "rightclick": Frame(Mouse(EventType.MouseDown, w, 1, 1)); Frame(Mouse(EventType.MouseUp, w, 1, 1)); break;
                // down, drag and up use button 1 only when the fourth word is "right". A drag
                // event carries clickCount 0.
                case "down": Frame(Mouse(EventType.MouseDown, w, Btn(w), 1)); break;
                case "drag": Frame(Mouse(EventType.MouseDrag, w, Btn(w), 0)); break;
                case "up": Frame(Mouse(EventType.MouseUp, w, Btn(w), 1)); break;
                // scroll X Y DY: the wheel delta is set on y only.
                case "scroll": { var e = Mouse(EventType.ScrollWheel, w, 0, 0); e.delta = new Vector2(0, F(w[3])); Frame(e); break; }
                // "type" sends one KeyDown frame per character with no keyCode. "key NAME" sends a
                // keyCode with no character, and Enum.Parse requires NAME to match a KeyCode
                // member exactly, including case.
                case "type": foreach (char c in rest) Frame(new Event(EventType.KeyDown) { character = c }); break;
                case "key": Frame(new Event(EventType.KeyDown) { keyCode = (KeyCode)Enum.Parse(typeof(KeyCode), w[1]) }); break;
                // dragbox X1 Y1 X2 Y2 presses at the first point, then drags and releases at the
                // second. The arrays with an empty first slot let Mouse read x and y from indexes
                // 1 and 2.
                case "dragbox":
                    Frame(Mouse(EventType.MouseDown, w, 0, 1));
                    Frame(Mouse(EventType.MouseDrag, new[] { "", w[3], w[4] }, 0, 0));
                    Frame(Mouse(EventType.MouseUp, new[] { "", w[3], w[4] }, 0, 1));
                    break;
                case "frames": PrintFrames = w[1] == "on"; break;
                case "save": Current.Game.Save(Path.Combine(GenFilePaths.SaveDataFolderPath, w[1])); break;
                // The loaded pawns are new objects, so the name table is rebuilt from every pawn
                // AllPawns finds. A pawn found twice just writes its entry again.
                case "load": Game.Load(Path.Combine(GenFilePaths.SaveDataFolderPath, w[1])); pawns.Clear(); foreach (Pawn p in AllPawns()) pawns[p.LabelShort] = p; break;
                case "print": Print(w.Length > 1 ? w[1] : null); break;
                // An unknown first word throws, which ends Run.
                default: throw new ArgumentException("unknown step: " + line);
            }
        }

        static int Btn(string[] w) => w.Length > 3 && w[3] == "right" ? 1 : 0;
        /// <summary>
        /// w[1] and w[2] are the screen x and y of the mouse.
        /// </summary>
        Event Mouse(EventType t, string[] w, int button, int clicks)
            => new Event(t) { screenMouse = new Vector2(F(w[1]), F(w[2])), button = button, clickCount = clicks };

        /// <summary>
        /// Runs one frame through Root.Frame; a null event gives a plain frame. The header adds ",
        /// used" when a widget consumed the event. The log is returned even when it is not printed,
        /// so callers can inspect it.
        /// </summary>
        public List<string> Frame(Event e)
        {
            List<string> log = Root.Frame(e);
            if (PrintFrames) { Say("frame" + (e == null ? "" : " (" + e + (e.type == EventType.Used ? ", used" : "") + ")")); log.ForEach(Say); }
            return log;
        }

        public static void MakeImage(string path, int width, int height, string hex)
        {
            ColorUtility.TryParseHtmlString(hex, out Color c);
            var tex = new Texture2D(width, height);
            // Pixel i lies in row i / width (integer division), and each row blends from c toward
            // black by row / height. With height 4, rows 0 to 3 get 0, 0.25, 0.5 and 0.75 of the
            // way, so no row is fully black.
            tex.SetPixels(Enumerable.Range(0, width * height).Select(i => Color.Lerp(c, Color.black, (i / width) / (float)height)).ToArray());
            // A .png extension in any case gives PNG. Any other name gives JPG at quality 90.
            File.WriteAllBytes(path, path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? tex.EncodeToPNG() : tex.EncodeToJPG(90));
        }

        /// <summary>
        /// Collects map pawns, pawns inside corpses on each map, living world pawns and caravan
        /// members. A pawn made with both "world" and "caravan" is found twice.
        /// </summary>
        IEnumerable<Pawn> AllPawns()
            => Find.Maps.SelectMany(m => m.mapPawns.AllPawns.Concat(m.listerThings.ThingsInGroup(ThingRequestGroup.Corpse).Select(c => ((Corpse)c).InnerPawn)))
                .Concat(Find.WorldPawns.AllPawnsAlive).Concat(Find.WorldObjects.Caravans.SelectMany(c => c.PawnsListForReading));

        /// <summary>pawn NAME [colonist|prisoner|enemy|world|caravan] [at X Y] [drafted downed dead sleeping
        /// mental aggro idle inspired burning medical attacking fleeing hat coat weapon hungry tired sad hurt]</summary>
        void AddPawn(string[] w)
        {
            Game g = Current.Game;
            // Each pawn starts as a wandering player colonist and takes the next number from the
            // game's nextThingId. Print finds a pawn's entries in the manager by that number.
            var p = new Pawn { label = w[1], thingIDNumber = g.nextThingId++, factionInt = Faction.OfPlayer };
            p.jobs.StartJob(JobDefOf.Wander);
            bool world = false, dead = false;
            // The words are applied left to right. Each job word calls StartJob in the order
            // given, after the initial Wander.
            for (int i = 2; i < w.Length; i++)
                switch (w[i])
                {
                    // Prisoner and enemy both clear the faction; only prisoner also sets the
                    // prisoner flag.
                    case "prisoner": p.prisoner = true; p.factionInt = null; break;
                    case "enemy": p.factionInt = null; break;
                    case "world": world = true; break;
                    // Joins caravan 0, which CaravanAt creates if no caravan exists yet.
                    case "caravan": Find.WorldObjects.CaravanAt(0).AddPawn(p); break;
                    // "at" consumes the next two words as X and Y. If either is missing, indexing
                    // past the end of w throws.
                    case "at": p.screenPosition = new Vector2(F(w[i + 1]), F(w[i + 2])); i += 2; break;
                    case "drafted": p.drafter.Drafted = true; break;
                    case "downed": p.health.Downed = true; break;
                    case "dead": dead = true; break;
                    case "sleeping": p.jobs.StartJob(JobDefOf.LayDown); break;
                    case "attacking": p.jobs.StartJob(JobDefOf.AttackMelee); break;
                    case "fleeing": p.jobs.StartJob(JobDefOf.FleeAndCower); break;
                    case "mental": p.mentalState = "Wander_Sad"; break;
                    case "aggro": p.mentalState = "Berserk"; p.aggroMental = true; break;
                    case "idle": p.mindState.IsIdle = true; break;
                    case "inspired": p.inspired = true; break;
                    case "burning": p.burning = true; break;
                    case "medical": p.bed = new Building_Bed { Medical = true }; break;
                    case "hat": p.apparel.Wear(Apparel.Make("Hat_Cowboy")); break;
                    case "coat": p.apparel.Wear(Apparel.Make("Apparel_Parka")); break;
                    case "weapon": p.equipment.Primary = new ThingWithComps { label = "rifle" }; break;
                    case "hungry": p.needs.food.CurLevelPercentage = 0.2f; break;
                    case "tired": p.needs.rest.CurLevelPercentage = 0.1f; break;
                    case "sad": p.needs.mood.CurLevelPercentage = 0.15f; break;
                    case "hurt": p.health.summaryHealth.SummaryHealthPercent = 0.4f; break;
                    case "colonist": break;
                    default: throw new ArgumentException("unknown pawn word: " + w[i]);
                }
            // World pawns go to the world pawn list, even when they are also in a caravan.
            // Caravan-only pawns are spawned nowhere, and every other pawn spawns on the current
            // map.
            if (world) g.World.worldPawns.Add(p);
            else if (p.caravan == null) g.CurrentMap.SpawnPawn(p);
            // Killing happens after placement, so a dead pawn dies where it was put.
            if (dead) p.Kill();
            pawns[p.LabelShort] = p;
        }

        void Print(string pawnName)
        {
            Say("  selected: " + string.Join(", ", Find.Selector.SelectedObjects) + "; camera at: " + (CameraJumper.LastTarget ?? "-"));
            Say("  windows: " + string.Join(", ", Find.WindowStack.Windows.Select(x => x.GetType().Name + x.windowRect)));
            // Settings is read with GetValue(null), so it has to be a static property on the Mod
            // type.
            Say("  settings: " + Fields(Mod.GetType().GetProperty("Settings").GetValue(null)));
            // The manager is looked up by type name. When Instance is null, only the three lines
            // above are printed.
            object manager = ModAssembly.GetType("PortraitMod.Core.PortraitManager").GetProperty("Instance").GetValue(null);
            if (manager == null) return;
            // With no pawn name, prints the manager's public fields, then each public dictionary
            // keyed by string as key=value pairs.
            if (pawnName == null)
            {
                Say("  manager: " + Fields(manager));
                foreach (FieldInfo f in manager.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (f.GetValue(manager) is IDictionary d && d.GetType().GetGenericArguments()[0] == typeof(string))
                        Say("  " + f.Name + ": " + string.Join(" ", d.Keys.Cast<object>().Select(k => k + "=" + d[k])));
                return;
            }
            // With a pawn name, prints the pawn's entry from every field, public or not, that is
            // an int-keyed dictionary containing the pawn's thingIDNumber.
            int id = P(pawnName).thingIDNumber;
            foreach (FieldInfo f in manager.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.GetValue(manager) is IDictionary d && d.GetType().GetGenericArguments()[0] == typeof(int) && d.Contains(id))
                    Say("  " + f.Name + "[" + pawnName + "]: " + Show(d[id]));
        }

        /// <summary>
        /// Collections print as [a,b]. Objects whose type is in a PortraitMod namespace expand to
        /// their public fields, and anything else is written with the invariant culture.
        /// </summary>
        static string Show(object v)
            => v is IEnumerable e && !(v is string) ? "[" + string.Join(",", e.Cast<object>()) + "]"
             : v != null && v.GetType().Namespace.StartsWith("PortraitMod") ? Fields(v) : Convert.ToString(v, inv);

        /// <summary>
        /// Public instance fields only. Fields holding collections are skipped unless the field is
        /// a string, so lists don't print as type names.
        /// </summary>
        static string Fields(object o)
            => string.Join(" ", o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(f => !(f.GetValue(o) is IEnumerable) || f.FieldType == typeof(string)).Select(f => f.Name + "=" + Convert.ToString(f.GetValue(o), inv)));

        public static int Main(string[] args)
        {
            if (args.Length < 3) { Console.Error.WriteLine("usage: PortraitModExample.exe MOD_FOLDER IMAGES_FOLDER SCRIPT [WORK_FOLDER]"); return 2; }
            // When no fourth argument is given, the work folder is "work" beside the script, for
            // example scripts/work for scripts/demo.script.
            new ScriptRunner(args[0], args[1], args.Length > 3 ? args[3] : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[2])), "work")).Run(args[2]);
            return 0;
        }
    }
}
