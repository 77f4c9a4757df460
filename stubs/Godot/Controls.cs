// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// Controls keep their state plainly (text, visibility, items, selection, caret); there is no drawing or
// layout. Signals are C# events; changing a value from code emits what the engine emits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Godot;

public partial class TextServer : GodotObject
{
    public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
    public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
}

public partial class InputEvent : Resource { }

public partial class InputEventMouseButton : InputEvent
{
    public bool Pressed { get; set; }
    public MouseButton ButtonIndex { get; set; }
}

public partial class CanvasItem : Node
{
    private bool _visible = true;

    public Color Modulate { get; set; } = Colors.White;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            // Only this item emits here. The engine also emits visibility_changed on descendants
            // whose visibility in the tree changes with it.
            Emit("visibility_changed");
        }
    }

    public event Action VisibilityChanged { add => ConnectHandler("visibility_changed", value); remove => DisconnectHandler("visibility_changed", value); }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    /// <summary>Visible, and so is every canvas item and window above it.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node n = this; n != null; n = n.GetParent())
            if ((n is CanvasItem c && !c.Visible) || (n is Window w && !w.Visible)) return false;
        return true;
    }
}

public partial class Control : CanvasItem
{
    public new class MethodName : CanvasItem.MethodName
    {
        public static readonly StringName GrabFocus = "grab_focus";
    }

    [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public enum MouseFilterEnum { Stop, Pass, Ignore }
    public enum CursorShape { Arrow, Ibeam, PointingHand }
    public enum FocusModeEnum { None, Click, All }
    public enum LayoutPreset { TopLeft = 0, FullRect = 15 }
    public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }

    public delegate void GuiInputEventHandler(InputEvent @event);

    private readonly Dictionary<string, object> _overrides = new();

    /// <summary>
    /// This is only stored: there is no layout, and setting it emits no resized signal, which the
    /// engine emits whenever the size changes.
    /// </summary>
    public Vector2 Size { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public MouseFilterEnum MouseFilter { get; set; }
    public CursorShape MouseDefaultCursorShape { get; set; }
    public string TooltipText { get; set; } = "";
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.All;
    public StringName ThemeTypeVariation { get; set; } = "";
    public Theme Theme { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetTop { get; set; }
    public float OffsetBottom { get; set; }

    public event Action FocusExited { add => ConnectHandler("focus_exited", value); remove => DisconnectHandler("focus_exited", value); }
    public event Action Resized { add => ConnectHandler("resized", value); remove => DisconnectHandler("resized", value); }
    public event GuiInputEventHandler GuiInput { add => ConnectHandler("gui_input", value); remove => DisconnectHandler("gui_input", value); }

    /// <summary>
    /// This does nothing here, so anchors and offsets stay as they were. The engine sets them from
    /// the preset.
    /// </summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0) { }

    /// <summary>Takes the keyboard focus of its viewport; the control that had it emits focus_exited.</summary>
    public void GrabFocus()
    {
        // FocusMode is not checked and no focus_entered is emitted. The engine refuses focus to a
        // control whose mode is None and emits focus_entered on the control that gains it.
        var viewport = GetViewport();
        if (viewport == null || viewport.FocusOwner == this) return;
        var previous = viewport.FocusOwner;
        viewport.FocusOwner = this;
        if (previous != null && IsInstanceValid(previous)) previous.Emit("focus_exited");
    }

    public bool HasFocus() => GetViewport()?.FocusOwner == this;

    internal override void OnExitTree()
    {
        var viewport = GetViewport();
        if (viewport?.FocusOwner == this) viewport.FocusOwner = null;
    }

    public void AddThemeColorOverride(StringName name, Color color) => _overrides["color/" + name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _overrides["constant/" + name] = constant;
    public void AddThemeFontOverride(StringName name, Font font) => _overrides["font/" + name] = font;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _overrides["font_size/" + name] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _overrides["stylebox/" + name] = stylebox;
    public void RemoveThemeColorOverride(StringName name) => _overrides.Remove("color/" + name);

    /// <summary>The colour override of that name, else black (no theme lookup in the stand-in).</summary>
    public Color GetThemeColor(StringName name, StringName themeType = null) =>
        _overrides.TryGetValue("color/" + name, out var c) ? (Color)c : Colors.Black;
}

public partial class Label : Control
{
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public bool ClipText { get; set; }
}

public partial class TextureRect : Control
{
    public Texture2D Texture { get; set; }
}

public partial class ButtonGroup : Resource { }

public partial class BaseButton : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
    }

    public delegate void ToggledEventHandler(bool toggledOn);

    private bool _pressed;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    /// <summary>
    /// This is only stored: pressing one button of a group leaves the others pressed, whereas the
    /// engine releases them.
    /// </summary>
    public ButtonGroup ButtonGroup { get; set; }

    /// <summary>The toggled state (toggle mode only); setting it emits toggled when it changes.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            Emit(SignalName.Toggled, value);
        }
    }

    public void SetPressedNoSignal(bool pressed) { if (ToggleMode) _pressed = pressed; }

    public event Action Pressed { add => ConnectHandler(SignalName.Pressed, value); remove => DisconnectHandler(SignalName.Pressed, value); }
    public event ToggledEventHandler Toggled { add => ConnectHandler(SignalName.Toggled, value); remove => DisconnectHandler(SignalName.Toggled, value); }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public bool Flat { get; set; }
}

public partial class CheckBox : Button
{
    public CheckBox() { ToggleMode = true; }
}

public partial class MenuButton : Button
{
    private readonly PopupMenu _popup = new();
    public MenuButton() { Flat = true; }
    public PopupMenu GetPopup() => _popup;
    public void ShowPopup() => _popup.Show();
}

public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    private readonly List<string> _items = new();
    private int _selected = -1;

    public bool FitToLongestItem { get; set; } = true;
    public int ItemCount => _items.Count;

    public int Selected
    {
        get => _selected;
        set => _selected = value >= 0 && value < _items.Count ? value : -1;
    }

    public event ItemSelectedEventHandler ItemSelected { add => ConnectHandler("item_selected", value); remove => DisconnectHandler("item_selected", value); }

    /// <summary>
    /// The id is dropped, whereas the engine keeps it as the item's ID.
    /// </summary>
    public void AddItem(string label, int id = -1)
    {
        _items.Add(label ?? "");
        if (_selected < 0) _selected = 0;
    }

    public void Clear() { _items.Clear(); _selected = -1; }
    public string GetItemText(int idx) => _items[idx];
}

public partial class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public bool Secret { get; set; }
    /// <summary>
    /// This is only stored: a Text longer than this is kept whole, whereas the engine cuts it to
    /// this length.
    /// </summary>
    public int MaxLength { get; set; }
    public bool Editable { get; set; } = true;
    public bool ClearButtonEnabled { get; set; }

    public event TextChangedEventHandler TextChanged { add => ConnectHandler("text_changed", value); remove => DisconnectHandler("text_changed", value); }
    public event TextSubmittedEventHandler TextSubmitted { add => ConnectHandler("text_submitted", value); remove => DisconnectHandler("text_submitted", value); }
}

public partial class TextEdit : Control
{
    public enum LineWrappingMode { None, Boundary }

    private List<string> _lines = new() { "" };
    /// <summary>
    /// There is one caret and one selection, so every caretIndex argument below is ignored. The
    /// engine can hold several carets.
    /// </summary>
    private int _line, _column;
    private bool _selecting;
    private int _originLine, _originColumn;

    public string PlaceholderText { get; set; } = "";
    public LineWrappingMode WrapMode { get; set; }
    public bool Editable { get; set; } = true;

    public event Action TextChanged { add => ConnectHandler("text_changed", value); remove => DisconnectHandler("text_changed", value); }
    public event Action CaretChanged { add => ConnectHandler("caret_changed", value); remove => DisconnectHandler("caret_changed", value); }

    /// <summary>The whole text; setting it emits no text_changed, as in the engine.</summary>
    public string Text
    {
        get => string.Join("\n", _lines);
        set
        {
            _lines = (value ?? "").Replace("\r\n", "\n").Split('\n').ToList();
            _selecting = false;
            SetCaret(_line, _column, emit: false);
        }
    }

    public int GetLineCount() => _lines.Count;
    public string GetLine(int line) => line >= 0 && line < _lines.Count ? _lines[line] : "";
    public int GetCaretLine(int caretIndex = 0) => _line;
    public int GetCaretColumn(int caretIndex = 0) => _column;

    public void SetLine(int line, string newText)
    {
        if (line < 0 || line >= _lines.Count) return;
        _lines[line] = newText ?? "";
        SetCaret(_line, _column, emit: false);
        Emit("text_changed");
    }

    public void SetCaretLine(int line, bool adjustViewport = true, bool canBeHidden = true, int wrapIndex = 0, int caretIndex = 0) =>
        SetCaret(line, _column, emit: true);

    public void SetCaretColumn(int column, bool adjustViewport = true, int caretIndex = 0) => SetCaret(_line, column, emit: true);

    private void SetCaret(int line, int column, bool emit)
    {
        line = Math.Clamp(line, 0, _lines.Count - 1);
        column = Math.Clamp(column, 0, _lines[line].Length);
        var changed = line != _line || column != _column;
        (_line, _column) = (line, column);
        if (emit && changed) Emit("caret_changed");
    }

    private int Offset(int line, int column) => _lines.Take(line).Sum(l => l.Length + 1) + column;

    private (int Line, int Column) Position(int offset)
    {
        int line = 0;
        while (line < _lines.Count - 1 && offset > _lines[line].Length) { offset -= _lines[line].Length + 1; line++; }
        return (line, Math.Min(offset, _lines[line].Length));
    }

    private (int From, int To) SelectionRange()
    {
        int a = Offset(_originLine, _originColumn), b = Offset(_line, _column);
        return (Math.Min(a, b), Math.Max(a, b));
    }

    public bool HasSelection(int caretIndex = -1) => _selecting && SelectionRange() is var r && r.From != r.To;

    public string GetSelectedText(int caretIndex = -1)
    {
        if (!HasSelection()) return "";
        var (from, to) = SelectionRange();
        return Text[from..to];
    }

    public int GetSelectionFromLine(int caretIndex = 0) => Math.Min(_originLine, _line);
    public int GetSelectionToLine(int caretIndex = 0) => Math.Max(_originLine, _line);

    public void Select(int originLine, int originColumn, int caretLine, int caretColumn, int caretIndex = 0)
    {
        _originLine = Math.Clamp(originLine, 0, _lines.Count - 1);
        _originColumn = Math.Clamp(originColumn, 0, _lines[_originLine].Length);
        _selecting = true;
        SetCaret(caretLine, caretColumn, emit: true);
    }

    public void SelectAll() => Select(0, 0, _lines.Count - 1, _lines[^1].Length);
    public void Deselect(int caretIndex = -1) => _selecting = false;

    private void Replace(int from, int to, string text)
    {
        var whole = Text;
        _lines = (whole[..from] + text + whole[to..]).Split('\n').ToList();
        _selecting = false;
        var (line, column) = Position(from + text.Length);
        SetCaret(line, column, emit: true);
        // This is emitted at once for each edit. The engine defers text_changed to idle time and
        // merges the edits made before then into one signal.
        Emit("text_changed");
    }

    public void DeleteSelection(int caretIndex = -1)
    {
        if (!HasSelection()) return;
        var (from, to) = SelectionRange();
        Replace(from, to, "");
    }

    /// <summary>Replaces the selection, if any, then inserts at the caret.</summary>
    public void InsertTextAtCaret(string text, int caretIndex = -1)
    {
        var (from, to) = HasSelection() ? SelectionRange() : (Offset(_line, _column), Offset(_line, _column));
        Replace(from, to, (text ?? "").Replace("\r\n", "\n"));
    }

    /// <summary>
    /// No undo history exists here, so these do nothing. The engine groups edits into one undo
    /// step, clears the history and scrolls to the caret.
    /// </summary>
    public void BeginComplexOperation() { }
    public void EndComplexOperation() { }
    public void ClearUndoHistory() { }
    public void AdjustViewportToCaret(int caretIndex = 0) { }
    public void CenterViewportToCaret(int caretIndex = 0) { }
}

public partial class RichTextLabel : Control
{
    public delegate void MetaClickedEventHandler(Variant meta);
    public delegate void MetaHoverStartedEventHandler(Variant meta);
    public delegate void MetaHoverEndedEventHandler(Variant meta);

    /// <summary>Stands for an image in <see cref="GetParsedText"/>.</summary>
    public const char ImageMark = '\uFFFC';

    private readonly StringBuilder _content = new();
    private string _text = "";

    /// <summary>
    /// This is only stored: GetParsedText strips anything in square brackets even when this is
    /// false. The engine then shows the text as written.
    /// </summary>
    public bool BbcodeEnabled { get; set; }
    public bool ScrollActive { get; set; } = true;
    public bool SelectionEnabled { get; set; }
    public bool ContextMenuEnabled { get; set; }

    public string Text
    {
        get => _text;
        set { _text = value ?? ""; _content.Clear().Append(_text); }
    }

    public event MetaClickedEventHandler MetaClicked { add => ConnectHandler("meta_clicked", value); remove => DisconnectHandler("meta_clicked", value); }
    public event MetaHoverStartedEventHandler MetaHoverStarted { add => ConnectHandler("meta_hover_started", value); remove => DisconnectHandler("meta_hover_started", value); }
    public event MetaHoverEndedEventHandler MetaHoverEnded { add => ConnectHandler("meta_hover_ended", value); remove => DisconnectHandler("meta_hover_ended", value); }

    public void Clear() => _content.Clear();
    public void AppendText(string bbcode) => _content.Append(bbcode);

    public void AddImage(Texture2D image, int width = 0, int height = 0, Color? color = null, InlineAlignment inlineAlign = InlineAlignment.Center,
        Rect2? region = null, Variant key = default, bool pad = false, string tooltip = "", bool sizeInPercent = false) => _content.Append(ImageMark);

    /// <summary>
    /// These record nothing, whereas the engine builds tables, cells and paragraphs from them.
    /// </summary>
    public void PushTable(int columns, InlineAlignment inlineAlign = InlineAlignment.TopTo, int alignToRow = -1) { }
    public void SetTableColumnExpand(int column, bool expand, int ratio = 1, bool shrink = true) { }
    public void PushCell() { }
    public void SetCellPadding(Rect2 padding) { }
    public void PushParagraph(HorizontalAlignment alignment) { }
    public void Pop() { }

    /// <summary>The shown text without its BBCode tags (an image shows as <see cref="ImageMark"/>).</summary>
    public string GetParsedText() =>
        Regex.Replace(_content.ToString(), @"\[(?!lb\]|rb\])[^\[\]]*\]", "").Replace("[lb]", "[").Replace("[rb]", "]");
}

public partial class ItemList : Control
{
    public delegate void ItemSelectedEventHandler(long index);

    private readonly List<(string Text, string Tooltip)> _items = new();
    private readonly SortedSet<int> _selected = new();

    public int ItemCount => _items.Count;

    public event ItemSelectedEventHandler ItemSelected { add => ConnectHandler("item_selected", value); remove => DisconnectHandler("item_selected", value); }

    /// <summary>
    /// The icon and selectable arguments are dropped, so an item added with selectable false can
    /// still be selected here, unlike in the engine.
    /// </summary>
    public int AddItem(string text, Texture2D icon = null, bool selectable = true)
    {
        _items.Add((text ?? "", ""));
        return _items.Count - 1;
    }

    public void Clear() { _items.Clear(); _selected.Clear(); }
    public string GetItemText(int idx) => _items[idx].Text;
    public void SetItemText(int idx, string text) => _items[idx] = (text ?? "", _items[idx].Tooltip);
    public void SetItemTooltip(int idx, string tooltip) => _items[idx] = (_items[idx].Text, tooltip ?? "");

    public void RemoveItem(int idx)
    {
        _items.RemoveAt(idx);
        var shifted = _selected.Where(i => i != idx).Select(i => i > idx ? i - 1 : i).ToList();
        _selected.Clear();
        _selected.UnionWith(shifted);
    }

    /// <summary>Selects an item; as in the engine, no item_selected is emitted.</summary>
    public void Select(int idx, bool single = true)
    {
        if (idx < 0 || idx >= _items.Count) return;
        if (single) _selected.Clear();
        _selected.Add(idx);
    }

    public int[] GetSelectedItems() => _selected.ToArray();
}

public partial class Container : Control { }

public partial class BoxContainer : Container
{
    public enum AlignmentMode { Begin, Center, End }
    public AlignmentMode Alignment { get; set; }
}

public partial class VBoxContainer : BoxContainer { }
public partial class HBoxContainer : BoxContainer { }
public partial class GridContainer : Container { public int Columns { get; set; } = 1; }
public partial class FlowContainer : Container { }
public partial class HFlowContainer : FlowContainer { }
public partial class MarginContainer : Container { }
public partial class PanelContainer : Container { }
public partial class CenterContainer : Container { }

public partial class ScrollContainer : Container
{
    public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever, Reserve }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
}

public partial class SplitContainer : Container
{
    /// <summary>Newer than 4.4: one offset per split, as the project uses it.</summary>
    public int[] SplitOffsets { get; set; } = System.Array.Empty<int>();
}

public partial class HSplitContainer : SplitContainer { }
public partial class Separator : Control { }
public partial class HSeparator : Separator { }
public partial class VSeparator : Separator { }

/// <summary>Its control children are its tabs (named by the child's name); only the current one is visible.</summary>
public partial class TabContainer : Container
{
    public delegate void TabChangedEventHandler(long tab);

    private int _current;

    public event TabChangedEventHandler TabChanged { add => ConnectHandler("tab_changed", value); remove => DisconnectHandler("tab_changed", value); }

    private List<Control> Tabs() => GetChildren().OfType<Control>().ToList();

    public int GetTabCount() => Tabs().Count;

    public int CurrentTab
    {
        get => _current;
        set
        {
            var tabs = Tabs();
            if (value < 0 || value >= tabs.Count) return;
            var changed = value != _current;
            _current = value;
            for (int i = 0; i < tabs.Count; i++) tabs[i].Visible = i == value;
            if (changed) Emit("tab_changed", (long)value);
        }
    }

    internal override void OnChildAdded(Node child)
    {
        var tabs = Tabs();
        for (int i = 0; i < tabs.Count; i++) tabs[i].Visible = i == _current;
    }
}

public partial class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    private double _value;

    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;

    public double Value
    {
        get => _value;
        set
        {
            // Step is not applied here: with Step 1, setting 2.4 stores 2.4, where the engine
            // rounds it to 2. Changing MinValue or MaxValue later does not re-clamp a stored
            // value, as the engine does.
            var v = Math.Clamp(value, MinValue, MaxValue);
            if (v == _value) return;
            _value = v;
            Emit("value_changed", v);
        }
    }

    public void SetValueNoSignal(double value) => _value = Math.Clamp(value, MinValue, MaxValue);

    public event ValueChangedEventHandler ValueChanged { add => ConnectHandler("value_changed", value); remove => DisconnectHandler("value_changed", value); }
}

public partial class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
    public bool Indeterminate { get; set; }
}

public partial class SpinBox : Range
{
    public string Suffix { get; set; } = "";
}
