/*
 * STAND-IN for RimWorld's immediate-mode GUI (Verse: Window, WindowStack, Widgets, Text,
 * Listing_Standard, WidgetRow, gizmos, float menus). Nothing is drawn: each drawn label is
 * recorded, and a driver can queue one click (by label or texture name) and one typed text that
 * the next matching control answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }
    public enum WindowLayer { GameUI, Dialog, SubSuper, Super }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static bool WordWrap = true;
        public static float LineHeight => Font == GameFont.Tiny ? 18f : (Font == GameFont.Small ? 22f : 29f);
        private static float CharWidth => Font == GameFont.Tiny ? 6f : (Font == GameFont.Small ? 7f : 10f);
        /// <summary>
        /// Size comes from a fixed width per character for each font, and CalcHeight only divides
        /// that width into lines, unlike Unity's font measurement with word wrapping.
        /// </summary>
        public static Vector2 CalcSize(string text) => new Vector2((text ?? "").Length * CharWidth, LineHeight);
        public static float CalcHeight(string text, float width)
        {
            float w = CalcSize(text).x;
            return Math.Max(1, (int)Math.Ceiling(w / Math.Max(1f, width))) * LineHeight;
        }
    }

    public static class Widgets
    {
        /// <summary>Every label drawn since the last ClearDrawn, in order.</summary>
        public static readonly List<string> DrawnLabels = new List<string>();
        /// <summary>A label or texture name; the next button drawn with it reports a click.</summary>
        public static string QueuedClick;
        /// <summary>Text that the next text field drawn returns.</summary>
        public static string QueuedText;
        /// <summary>Which text field of the focused (topmost) window takes QueuedText (0 is the first).</summary>
        public static int QueuedTextField;
        private static int textFieldsDrawn;
        private static bool keyboardFocus = true;
        public static void FocusWindow(bool focused) { keyboardFocus = focused; textFieldsDrawn = 0; windowLabels.Clear(); }
        public static bool ClickHandled;

        public static void RecordLabel(string text) { if (!string.IsNullOrEmpty(text)) DrawnLabels.Add(text); }
        public static void ClearDrawn() { DrawnLabels.Clear(); textFieldsDrawn = 0; windowLabels.Clear(); }

        private static bool TakeClick(string key)
        {
            if (QueuedClick == null || key == null || QueuedClick != key) return false;
            QueuedClick = null;
            ClickHandled = true;
            return true;
        }

        private static readonly List<(Rect rect, string label)> windowLabels = new List<(Rect rect, string label)>();

        public static void Label(Rect rect, string label) { RecordLabel(label); windowLabels.Add((rect, label)); }
        public static void Label(Rect rect, TaggedString label) => Label(rect, label.RawText);
        public static void NoneLabelCenteredVertically(Rect rect, string label) => RecordLabel(label);

        /// <summary>
        /// The active flag is ignored, so an inactive button still takes a queued click, unlike
        /// RimWorld, where an inactive button does not respond.
        /// </summary>
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true, TextAnchor? overrideTextAnchor = null)
        {
            RecordLabel(label);
            return TakeClick(label);
        }

        public static bool ButtonText(Rect rect, string label, bool drawBackground, bool doMouseoverSound, Color textColor, bool active = true, TextAnchor? overrideTextAnchor = null)
            => ButtonText(rect, label, drawBackground, doMouseoverSound, active, overrideTextAnchor);

        public static bool ButtonImage(Rect butRect, Texture2D tex, bool doMouseoverSound = true, string tooltip = null) => TakeClick(tex?.name);
        public static bool ButtonImage(Rect butRect, Texture2D tex, Color baseColor, Color mouseoverColor, bool doMouseoverSound = true) => TakeClick(tex?.name);
        /// <summary>Answers a click on a label of the current window drawn inside this rect.</summary>
        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true) =>
            QueuedClick != null && windowLabels.Any(l => l.label == QueuedClick && butRect.Contains(l.rect.center)) && TakeClick(QueuedClick);

        public static void DrawBoxSolid(Rect rect, Color color) { }
        public static void DrawBox(Rect rect, int thickness = 1, Texture2D lineTexture = null) { }

        public static string TextField(Rect rect, string text)
        {
            if (QueuedText == null || !keyboardFocus || textFieldsDrawn++ != QueuedTextField) return text;
            string typed = QueuedText;
            QueuedText = null;
            return typed;
        }

        public static string TextField(Rect rect, string text, int maxLength) { var t = TextField(rect, text); return t != null && t.Length > maxLength ? t.Substring(0, maxLength) : t; }

        public static string TextArea(Rect rect, string text, bool readOnly = false) => readOnly ? text : TextField(rect, text);

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn, bool disabled = false)
        {
            RecordLabel(label);
            if (!disabled && TakeClick(label)) checkOn = !checkOn;
        }

        /// <summary>
        /// The scroll position is never changed here, whereas in RimWorld the user can scroll it.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) { }
        public static void EndScrollView() { }
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip) { }
        public static void TipRegion(Rect rect, TaggedString tip) { }
        public static void TipRegion(Rect rect, Func<string> textGetter, int uniqueId) { }
    }

    public class Listing_Standard
    {
        private Rect rect;
        private float curY;
        public float ColumnWidth => rect.width;
        public float CurHeight => curY;

        public void Begin(Rect rect) { this.rect = rect; curY = 0f; }
        public void End() { }

        public Rect GetRect(float height, float widthPct = 1f)
        {
            var r = new Rect(rect.x, rect.y + curY, rect.width * widthPct, height);
            curY += height;
            return r;
        }

        public void Gap(float gapHeight = 12f) { curY += gapHeight; }
        public void GapLine(float gapHeight = 12f) { curY += gapHeight; }

        /// <summary>
        /// maxHeight is ignored, so a long label always takes its full height, whereas RimWorld
        /// caps it at maxHeight and scrolls the text.
        /// </summary>
        public Rect Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            Widgets.RecordLabel(label);
            return GetRect(Text.CalcHeight(label, ColumnWidth));
        }

        public Rect Label(TaggedString label, float maxHeight = -1f, string tooltip = null) => Label(label.RawText, maxHeight, tooltip);

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null, float height = 0f, float labelPct = 1f)
        {
            Widgets.CheckboxLabeled(GetRect(24f), label, ref checkOn);
        }

        /// <summary>
        /// Nothing can move the value, which only comes back clamped, unlike a RimWorld slider,
        /// which the user drags.
        /// </summary>
        public float Slider(float val, float min, float max)
        {
            GetRect(22f);
            return Mathf.Clamp(val, min, max);
        }

        public string TextEntry(string text, int lineCount = 1) => Widgets.TextField(GetRect(Text.LineHeight * lineCount), text);

        public bool ButtonText(string label, string highlightTag = null, float widthPct = 1f) => Widgets.ButtonText(GetRect(30f, widthPct), label);
    }

    public class WidgetRow
    {
        public float curX, curY;
        public float CellGap = 4f;
        public float FinalY => curY;
        public WidgetRow() { }
        public WidgetRow(float x, float y) { curX = x; curY = y; }
        public void ToggleableIcon(ref bool toggleable, Texture2D tex, string tooltip, SoundDef mouseoverSound = null, string tutorTag = null)
        {
            Widgets.RecordLabel(tooltip);
            if (Widgets.QueuedClick != null && (Widgets.QueuedClick == tooltip || Widgets.QueuedClick == tex?.name))
            {
                Widgets.QueuedClick = null;
                toggleable = !toggleable;
            }
            curX += 24f;
        }
        public bool ButtonIcon(Texture2D tex, string tooltip = null) { curX += 24f; return Widgets.QueuedClick != null && Widgets.QueuedClick == tooltip && (Widgets.QueuedClick = null) == null; }
    }

    public abstract class Window
    {
        public Rect windowRect;
        public bool doCloseX;
        public bool doCloseButton;
        public bool forcePause;
        public bool absorbInputAroundWindow;
        public bool closeOnClickedOutside;
        public bool closeOnAccept = true;
        public bool closeOnCancel = true;
        public bool draggable;
        public bool resizeable;
        public bool preventCameraMotion = true;
        public bool doWindowBackground = true;
        public bool drawShadow = true;
        public bool onlyOneOfTypeAllowed = true;
        public bool focusWhenOpened = true;
        public string optionalTitle;
        public SoundDef soundAppear;
        public SoundDef soundClose;
        public WindowLayer layer = WindowLayer.Dialog;
        protected virtual float Margin => 18f;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreOpen() { }
        public virtual void PostOpen() { }
        public virtual void PreClose() { }
        public virtual void PostClose() { }
        public virtual void WindowUpdate() { }
        public virtual void ExtraOnGUI() { }
        public virtual void OnAcceptKeyPressed() { if (closeOnAccept) Close(); }
        public virtual void OnCancelKeyPressed() { if (closeOnCancel) Close(); }
        public bool IsOpen => Find.WindowStack.IsOpen(this);

        public virtual void Close(bool doCloseSound = true) { Find.WindowStack.TryRemove(this, doCloseSound); }

        public virtual void SetInitialSizeAndPosition()
        {
            var size = InitialSize;
            windowRect = new Rect((Screen.width - size.x) / 2f, (Screen.height - size.y) / 2f, size.x, size.y);
        }

        /// <summary>What the host does each GUI frame for an open window.</summary>
        public void WindowOnGUI()
        {
            ExtraOnGUI();
            if (!IsOpen) return;
            // The close X and the close button are not drawn, so they cannot be clicked.
            // closeOnClickedOutside and absorbInputAroundWindow have no effect either, unlike in
            // RimWorld.
            var inner = new Rect(0f, 0f, windowRect.width - Margin * 2f, windowRect.height - Margin * 2f);
            DoWindowContents(inner);
        }
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();
        public List<Window> Windows => windows;
        public int Count => windows.Count;

        public void Add(Window window)
        {
            if (window.onlyOneOfTypeAllowed) TryRemove(window.GetType(), false);
            window.PreOpen();
            window.SetInitialSizeAndPosition();
            // Windows are appended in the order they open, so the last one opened is topmost
            // whatever its layer, whereas RimWorld inserts each window by layer.
            windows.Add(window);
            window.PostOpen();
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!windows.Contains(window)) return false;
            window.PreClose();
            windows.Remove(window);
            window.PostClose();
            return true;
        }

        public bool TryRemove(Type windowType, bool doCloseSound = true)
        {
            bool removed = false;
            foreach (var w in windows.Where(w => w.GetType() == windowType).ToList()) removed |= TryRemove(w, doCloseSound);
            return removed;
        }

        public bool IsOpen(Window window) => windows.Contains(window);
        public bool IsOpen<T>() => windows.Any(w => w is T);
        public bool IsOpen(Type type) => windows.Any(w => type.IsInstanceOfType(w));
        public T WindowOfType<T>() where T : class => windows.OfType<T>().FirstOrDefault();

        public void WindowStackOnGUI()
        {
            foreach (var w in windows.ToList()) { Widgets.FocusWindow(w == windows.Last()); w.WindowOnGUI(); }
            Widgets.FocusWindow(true);
        }
        public void WindowsUpdate() { foreach (var w in windows.ToList()) w.WindowUpdate(); }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action, MenuOptionPriority priority = MenuOptionPriority.Default) { Label = label; this.action = action; }
    }

    public enum MenuOptionPriority { Low, Default, High }

    /// <summary>A window listing options; a queued click on an option's label runs it and closes the menu.</summary>
    public class FloatMenu : Window
    {
        public List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; onlyOneOfTypeAllowed = true; }
        public override void DoWindowContents(Rect inRect)
        {
            foreach (var opt in options)
            {
                if (Widgets.ButtonText(inRect, opt.Label)) { opt.action?.Invoke(); Close(); return; }
            }
        }
    }

    public class Dialog_MessageBox : Window
    {
        public string text;
        public string buttonAText;
        public Action buttonAAction;
        /// <summary>
        /// The default button text is the literal OK, where RimWorld uses the translated OK key.
        /// </summary>
        public Dialog_MessageBox(string text, string buttonAText = null, Action buttonAAction = null) { this.text = text; this.buttonAText = buttonAText ?? "OK"; this.buttonAAction = buttonAAction; }
        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, text);
            if (Widgets.ButtonText(inRect, buttonAText)) { buttonAAction?.Invoke(); Close(); }
        }
    }

    public struct GizmoResult { public GizmoState State; public GizmoResult(GizmoState s) { State = s; } }
    public enum GizmoState { Clear, Mouseover, Interacted }

    public abstract class Gizmo
    {
        public bool disabled;
        public string disabledReason;
        public float order;
    }

    public abstract class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public virtual void ProcessInput(Event ev) { }
    }

    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput(Event ev) { action?.Invoke(); }
    }

    public class Command_Toggle : Command
    {
        public Func<bool> isActive;
        public Action toggleAction;
        public override void ProcessInput(Event ev) { toggleAction?.Invoke(); }
    }
}
