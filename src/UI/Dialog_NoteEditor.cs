/*
 * Shows one row per free colonist on all maps, with a text field bound directly to
 * PortraitManager's headNotes, keyed by thingIDNumber. Edits apply as they are typed, and clearing
 * a field removes the key rather than storing an empty note.
 */
using System.Collections.Generic;
using Verse;
using RimWorld;
using UnityEngine;
using PortraitMod.Core;

namespace PortraitMod.UI {
    public class Dialog_NoteEditor : Window {
        public override Vector2 InitialSize => new Vector2(500f, 500f);
        private Vector2 scrollPos = Vector2.zero;
        private const float RowHeight = 30f;

        public Dialog_NoteEditor() : base() {
            doCloseX = true;
            forcePause = true;
            draggable = true;
            resizeable = true;
            absorbInputAroundWindow = true;
        }

        public override void DoWindowContents(Rect inRect) {
            var pawns = PawnsFinder.AllMaps_FreeColonists;
            if (!pawns.Any()) {
                Widgets.Label(inRect, "No colonists found.");
                return;
            }

            float fieldWidth = Mathf.Max(120f, inRect.width - 110f);
            // Content height is one 30-pixel row per colonist, and the view is 16 pixels narrower
            // to leave room for the vertical scrollbar.
            float viewHeight = pawns.Count * RowHeight;
            Rect viewRect = new Rect(0f, 0f, inRect.width - 16f, viewHeight);

            Widgets.BeginScrollView(inRect, ref scrollPos, viewRect);
            float curY = 0f;

            foreach (var pawn in pawns) {
                string note = "";
                // With no entry, the out parameter leaves note null, so the field shows an empty
                // string.
                PortraitManager.Instance.headNotes.TryGetValue(pawn.thingIDNumber, out note);

                Rect nameRect = new Rect(0f, curY, 100f, RowHeight);
                Widgets.Label(nameRect, pawn.LabelShort);

                Rect fieldRect = new Rect(110f, curY, fieldWidth, RowHeight);
                string newNote = Widgets.TextField(fieldRect, note ?? "");
                // A row is written only when the text differs from the stored note.
                if (newNote != note) {
                    if (newNote.NullOrEmpty()) {
                        PortraitManager.Instance.headNotes.Remove(pawn.thingIDNumber);
                    } else {
                        PortraitManager.Instance.headNotes[pawn.thingIDNumber] = newNote;
                    }
                }

                curY += RowHeight;
            }

            Widgets.EndScrollView();
        }
    }
}
