// Stand-in for the game's RimWorld and RimWorld.Planet namespaces: only what the mod calls, plus
// the world and selection steps the example drives. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class Faction
    {
        /// <summary>
        /// One fixed instance serves the whole process here. In the game, OfPlayer is a property
        /// that looks up the player faction in the current game's faction manager.
        /// </summary>
        public static readonly Faction OfPlayer = new Faction();
    }

    public class Apparel : ThingWithComps
    {
        public static Apparel Make(string defName)
            => new Apparel { def = new ThingDef { defName = defName, label = defName.ToLowerInvariant() }, label = defName.ToLowerInvariant(), thingIDNumber = defName.GetHashCode() & 0xFFFF };
    }

    public class Building_Bed : ThingWithComps { public bool Medical; }

    public static class RestUtility
    {
        public static bool InBed(Pawn p) => p.bed != null;
        public static Building_Bed CurrentBed(Pawn p) => p.bed;
    }

    public static class JobDefOf
    {
        public static JobDef AttackMelee = new JobDef { defName = "AttackMelee", reportString = "meleeing" };
        public static JobDef AttackStatic = new JobDef { defName = "AttackStatic", reportString = "shooting" };
        public static JobDef FleeAndCower = new JobDef { defName = "FleeAndCower", reportString = "fleeing" };
        public static JobDef Wait_Combat = new JobDef { defName = "Wait_Combat", reportString = "waiting" };
        public static JobDef LayDown = new JobDef { defName = "LayDown", reportString = "sleeping", asleep = true };
        public static JobDef Wander = new JobDef { defName = "Wander", reportString = "wandering" };
        public static JobDef Named(string defName)
            => typeof(JobDefOf).GetFields().Select(f => f.GetValue(null) as JobDef).FirstOrDefault(d => d != null && d.defName == defName);
    }

    public static class GenDate
    {
        public const int TicksPerDay = 60000;
        public static int DaysPassed => Find.TickManager.TicksGame / TicksPerDay;
    }

    public static class PortraitsCache
    {
        /// <summary>The game's pawn render, here a blank render texture named by the pawn and what it
        /// wears: headgear (whose def name starts with "Hat") only when renderHeadgear is set.</summary>
        public static RenderTexture Get(Pawn pawn, Vector2 size, Rot4 rotation, Vector3 cameraOffset = default, float cameraZoom = 1f,
            bool supersample = true, bool compensateForUIScale = true, bool renderHeadgear = true, bool renderClothes = true,
            Dictionary<Apparel, Color> overrideApparelColors = null, Color? overrideHairColor = null)
        {
            var worn = pawn.apparel.WornApparel.Where(a => renderHeadgear || !a.def.defName.StartsWith("Hat")).Select(a => a.def.defName);
            // Each call builds a new texture and ignores rotation, camera offset, zoom,
            // supersampling, UI scale, renderClothes and the colour overrides. The game's cache
            // renders the pawn with those settings and returns the same texture for them until it
            // is marked dirty.
            var rt = new RenderTexture((int)size.x, (int)size.y) { name = "render of " + pawn.LabelShort + " wearing [" + string.Join(",", worn) + "]" };
            rt.Fill(new Color(0.5f, 0.5f, 0.5f));
            return rt;
        }
    }

    public abstract class MainTabWindow : Window
    {
        protected MainTabWindow() { layer = WindowLayer.GameUI; doCloseX = true; }
        public override Vector2 InitialSize => new Vector2(1010f, 684f);
        public override void SetInitialSizeAndPosition()
        {
            Vector2 s = InitialSize;
            windowRect = new Rect((UI.screenWidth - s.x) / 2f, UI.screenHeight - 35f - s.y, s.x, s.y);
        }
    }

    public class DragBox
    {
        public bool active;
        public Vector2 start, end;
        public Rect ScreenRect => new Rect(Math.Min(start.x, end.x), Math.Min(start.y, end.y), Math.Abs(start.x - end.x), Math.Abs(start.y - end.y));
        public bool IsValid => ScreenRect.width >= 7f || ScreenRect.height >= 7f;
    }

    public class Selector
    {
        readonly List<object> selected = new List<object>();
        public DragBox dragBox = new DragBox();
        public List<object> SelectedObjects => selected;
        public List<Pawn> SelectedPawns => selected.OfType<Pawn>().ToList();
        public Thing SingleSelectedThing => selected.Count == 1 ? selected[0] as Thing : null;
        public bool IsSelected(object o) => selected.Contains(o);
        public void ClearSelection() => selected.Clear();
        /// <summary>
        /// playSound and forceDesignatorDeselect are ignored here. The game's Selector plays the
        /// selection sound when playSound is set.
        /// </summary>
        public void Select(object o, bool playSound = true, bool forceDesignatorDeselect = true) { if (o != null && !selected.Contains(o)) selected.Add(o); }

        /// <summary>Selects the current map's spawned pawns whose screen position lies in the box.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectInsideDragBox()
        {
            ClearSelection();
            Rect box = dragBox.ScreenRect;
            foreach (Pawn p in Find.CurrentMap.mapPawns.AllPawnsSpawned)
                if (box.Contains(p.screenPosition)) Select(p);
        }

        /// <summary>The map's handling of a mouse event no window used: a press starts the drag box,
        /// a release ends it (box selection) or clicks the nearest thing within 20 px.</summary>
        public void HandleMapInput(Event e)
        {
            if (e.button != 0) return;
            if (e.rawType == EventType.MouseDown) { dragBox.active = true; dragBox.start = dragBox.end = e.screenMouse; }
            else if (e.rawType == EventType.MouseDrag && dragBox.active) dragBox.end = e.screenMouse;
            else if (e.rawType == EventType.MouseUp && dragBox.active)
            {
                dragBox.end = e.screenMouse;
                dragBox.active = false;
                if (dragBox.IsValid) { SelectInsideDragBox(); return; }
                ClearSelection();
                var things = Find.CurrentMap.mapPawns.AllPawnsSpawned.Cast<Thing>().Concat(Find.CurrentMap.listerThings.AllThings);
                Thing hit = things.Where(t => Vector2.Distance(t.screenPosition, e.screenMouse) <= 20f)
                    .OrderBy(t => Vector2.Distance(t.screenPosition, e.screenMouse)).FirstOrDefault();
                Select(hit);
            }
        }
    }
}

namespace RimWorld.Planet
{
    public abstract class WorldComponent : IExposable
    {
        public World world;
        protected WorldComponent(World world) { this.world = world; }
        public virtual void WorldComponentTick() { }
        public virtual void FinalizeInit(bool fromLoad) { }
        public virtual void ExposeData() { }
    }

    public class World : IExposable
    {
        public List<WorldComponent> components = new List<WorldComponent>();
        public WorldObjectsHolder worldObjects = new WorldObjectsHolder();
        public WorldPawns worldPawns = new WorldPawns();
        /// <summary>As the game does, one instance of every WorldComponent subclass in the loaded assemblies.</summary>
        public void FillComponents()
        {
            foreach (Type t in GenTypes.AllSubclassesNonAbstract(typeof(WorldComponent)))
                if (!components.Any(c => c.GetType() == t)) components.Add((WorldComponent)Activator.CreateInstance(t, this));
        }
        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.LoadingVars) FillComponents();
            foreach (WorldComponent c in components)
                Scribe.In(Scribe.mode == LoadSaveMode.Saving ? Scribe.Write(c.GetType().Name) : Scribe.Find(c.GetType().Name) ?? Scribe.Write(c.GetType().Name), c.ExposeData);
        }
    }

    public class WorldPawns
    {
        readonly List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> AllPawnsAlive => pawns.Where(p => !p.Dead).ToList();
        public bool Contains(Pawn p) => pawns.Contains(p);
        public void Add(Pawn p) { if (!pawns.Contains(p)) pawns.Add(p); }
    }

    public class Caravan
    {
        public bool IsPlayerControlled = true;
        public readonly List<Pawn> PawnsListForReading = new List<Pawn>();
        public void AddPawn(Pawn p) { PawnsListForReading.Add(p); p.caravan = this; }
        public override string ToString() => "caravan of " + string.Join(",", PawnsListForReading.Select(p => p.LabelShort));
    }

    public class WorldObjectsHolder
    {
        public readonly List<Caravan> Caravans = new List<Caravan>();
        public Caravan CaravanAt(int i) { while (Caravans.Count <= i) Caravans.Add(new Caravan()); return Caravans[i]; }
    }

    public static class WorldPawnsUtility
    {
        /// <summary>As in the game, caravan members are world pawns too.</summary>
        public static bool IsWorldPawn(this Pawn p) => Find.WorldPawns.Contains(p) || p.caravan != null;
    }

    public static class CaravanUtility
    {
        public static bool IsCaravanMember(this Pawn p) => p.caravan != null;
        public static Caravan GetCaravan(this Pawn p) => p.caravan;
    }
}
