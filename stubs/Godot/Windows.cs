// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// Windows and dialogs keep their state (visibility, texts, items); their buttons are plain Button objects
// whose "pressed" signal does what clicking them does (hide, then confirmed / canceled / custom_action).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Viewport : Node
{
    internal Control FocusOwner;

    /// <summary>The renderer stand-in: a blank image of the viewport's size.</summary>
    public ViewportTexture GetTexture() => new() { Width = (this as Window)?.Size.X ?? 1, Height = (this as Window)?.Size.Y ?? 1 };
}

public partial class ViewportTexture : Texture2D
{
    internal int Width, Height;
    public override int GetWidth() => Width;
    public override int GetHeight() => Height;
    /// <summary>
    /// Returns a blank image at least 1×1 pixel, taken from the size copied in GetTexture; in Godot
    /// this image holds what the viewport last rendered.
    /// </summary>
    public Image GetImage() => Image.Blank(Math.Max(1, Width), Math.Max(1, Height));
}

public partial class Window : Viewport
{
    private bool _visible = true;

    public string Title { get; set; } = "";
    public Vector2I Size { get; set; }
    public Vector2I MinSize { get; set; }
    public Theme Theme { get; set; }
    public bool Unresizable { get; set; }
    public bool Exclusive { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Emit("visibility_changed");
        }
    }

    public event Action VisibilityChanged { add => ConnectHandler("visibility_changed", value); remove => DisconnectHandler("visibility_changed", value); }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    /// <summary>
    /// Here this only grows Size to the requested minimum and shows the window; Godot also centres
    /// the window on screen.
    /// </summary>
    public void PopupCentered(Vector2I? minsize = null)
    {
        if (minsize is { } m) Size = new Vector2I(Math.Max(Size.X, m.X), Math.Max(Size.Y, m.Y));
        Visible = true;
    }

    /// <summary>
    /// Both methods do nothing in this stub; in Godot ResetSize shrinks the window to its minimum
    /// size and MoveToCenter centres it on screen.
    /// </summary>
    public void ResetSize() { }
    public void MoveToCenter() { }
}

public partial class AcceptDialog : Window
{
    public new class SignalName : Window.SignalName
    {
        public static readonly StringName Confirmed = "confirmed";
        public static readonly StringName Canceled = "canceled";
        public static readonly StringName CustomAction = "custom_action";
    }

    public delegate void CustomActionEventHandler(StringName action);

    private readonly Button _ok = new() { Text = "OK" };
    private readonly List<Button> _buttons = new();

    public AcceptDialog()
    {
        Visible = false;
        _ok.Pressed += () =>
        {
            if (DialogHideOnOk) Hide();
            Emit(SignalName.Confirmed);
        };
    }

    public string DialogText { get; set; } = "";
    public bool DialogHideOnOk { get; set; } = true;
    public string OkButtonText { get => _ok.Text; set => _ok.Text = value; }

    public event Action Confirmed { add => ConnectHandler(SignalName.Confirmed, value); remove => DisconnectHandler(SignalName.Confirmed, value); }
    public event Action Canceled { add => ConnectHandler(SignalName.Canceled, value); remove => DisconnectHandler(SignalName.Canceled, value); }
    public event CustomActionEventHandler CustomAction { add => ConnectHandler(SignalName.CustomAction, value); remove => DisconnectHandler(SignalName.CustomAction, value); }

    public Button GetOkButton() => _ok;

    /// <summary>A button beside OK; pressing it emits custom_action with <paramref name="action"/>.</summary>
    public Button AddButton(string text, bool right = false, string action = "")
    {
        // The right flag is ignored and the button is only kept in a list; Godot places it in the
        // dialog's button row.
        var button = new Button { Text = text };
        if (!string.IsNullOrEmpty(action)) button.Pressed += () => Emit(SignalName.CustomAction, new StringName(action));
        _buttons.Add(button);
        return button;
    }

    /// <summary>Closing the window: it hides and emits canceled.</summary>
    internal void Cancel()
    {
        Hide();
        Emit(SignalName.Canceled);
    }
}

public partial class ConfirmationDialog : AcceptDialog
{
    private readonly Button _cancel = new() { Text = "Cancel" };

    public ConfirmationDialog() { _cancel.Pressed += Cancel; }

    public string CancelButtonText { get => _cancel.Text; set => _cancel.Text = value; }
    public Button GetCancelButton() => _cancel;
}

public partial class FileDialog : ConfirmationDialog
{
    public enum AccessEnum { Resources, Userdata, Filesystem }
    public enum FileModeEnum { OpenFile, OpenFiles, OpenDir, OpenAny, SaveFile }

    public delegate void FileSelectedEventHandler(string path);

    public AccessEnum Access { get; set; }
    public FileModeEnum FileMode { get; set; }
    public bool UseNativeDialog { get; set; }
    public string[] Filters { get; set; } = System.Array.Empty<string>();
    public string CurrentDir { get; set; } = "";
    public string CurrentFile { get; set; } = "";

    public event FileSelectedEventHandler FileSelected { add => ConnectHandler("file_selected", value); remove => DisconnectHandler("file_selected", value); }
}

public partial class Popup : Window
{
    public Popup() { Visible = false; }
}

public enum Key : long { None = 0 }

public partial class PopupMenu : Popup
{
    public delegate void IdPressedEventHandler(long id);

    private sealed class Item
    {
        public string Text;
        public int Id;
        public bool Separator, Checkable, Checked;
    }

    private readonly List<Item> _items = new();

    public int ItemCount => _items.Count;

    public event IdPressedEventHandler IdPressed { add => ConnectHandler("id_pressed", value); remove => DisconnectHandler("id_pressed", value); }

    private void Add(string text, int id, bool separator = false, bool checkable = false) =>
        _items.Add(new Item { Text = text ?? "", Id = id == -1 ? _items.Count : id, Separator = separator, Checkable = checkable });

    /// <summary>
    /// The accelerator argument is ignored here, while Godot binds it to the item.
    /// </summary>
    public void AddItem(string label, int id = -1, Key accel = Key.None) => Add(label, id);
    public void AddRadioCheckItem(string label, int id = -1, Key accel = Key.None) => Add(label, id, checkable: true);
    public void AddSeparator(string label = "", int id = -1) => Add(label, id, separator: true);
    public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);
    public string GetItemText(int index) => _items[index].Text;
    public bool IsItemChecked(int index) => _items[index].Checked;
    public void SetItemChecked(int index, bool @checked) => _items[index].Checked = @checked;
}
