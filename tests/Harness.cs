using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PortraitMod.Core;
using PortraitModExample;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortraitMod.Tests
{
    /// <summary>Starts the mod through the example's runner in a fresh work folder, with a fresh
    /// window stack and the head icon renderer's static state reset, as after a game restart.</summary>
    public abstract class Harness : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "portraitmod-tests", Guid.NewGuid().ToString("N"));
        protected ScriptRunner R;
        protected List<string> LastLog = new List<string>();

        protected Harness()
        {
            Find.WindowStack = new WindowStack();
            foreach (FieldInfo f in typeof(HeadIconRenderer).GetFields(BindingFlags.Static | BindingFlags.Public))
                if (f.FieldType == typeof(int)) f.SetValue(null, f.Name.StartsWith("dragging") ? -1 : -100000);
                else if (f.GetValue(null) is IDictionary d) d.Clear();
                else if (f.GetValue(null) is IList l) l.Clear();
            HeadIconRenderer.draggingAllRight = false;
            PortraitCache.ClearCache();
            DefDatabase<MainButtonDef>.AllDefsListForReading.Clear();
            Restart();
        }

        protected static string ModFolder
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(d, "About", "About.xml"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        /// <summary>Loads the mod again over the same config folder, as the game does on a restart.</summary>
        protected void Restart() { R = new ScriptRunner(ModFolder, Path.Combine(Root, "images"), Root) { PrintFrames = false, Quiet = true }; }

        protected PortraitManager PM => PortraitManager.Instance;
        protected PortraitModSettings Settings => PortraitModMain.Settings;
        protected Pawn P(string name) => R.P(name);
        protected List<string> Frame() => LastLog = R.Frame(null);
        protected T Open<T>() where T : class => Find.WindowStack.WindowOfType<T>();

        protected void S(params string[] lines)
        {
            foreach (string l in lines) R.Step(l);
        }

        /// <summary>A game with two images in the portrait folder and colonists Alice (hat, parka) and Bob.</summary>
        protected void Game()
        {
            S("image alice.png 300 420", "image bob.JPG 200 200", "newgame",
              "pawn Alice at 500 500 hat coat", "pawn Bob at 600 500");
            Settings.folderPath = Path.Combine(Root, "images");
        }

        /// <summary>The game, ticked until the heads are laid out (Alice's head at 231,294, Bob's at 285,294).</summary>
        protected void GameWithHeads() { Game(); S("tick 300"); Frame(); }

        protected bool Logged(string text) => LastLog.Any(l => l.Contains(text));

        /// <summary>The data folder stays: the mod keeps its thumbnail folder for the whole session.</summary>
        public void Dispose()
        {
            foreach (string dir in new[] { "images", "Config", "Saves" })
                if (Directory.Exists(Path.Combine(Root, dir))) Directory.Delete(Path.Combine(Root, dir), true);
        }
    }
}
