// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A single line of text. Setting Text raises nothing; typing while focused (characters,
// Backspace) raises TextChanged and Enter raises TextSubmitted, as does
// EmitSignal(SignalName.TextSubmitted, text).
using System;

namespace Godot;

public partial class LineEdit : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
        public static readonly StringName TextSubmitted = "text_submitted";
    }

    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    public event TextChangedEventHandler? TextChanged;
    public event TextSubmittedEventHandler? TextSubmitted;

    private string _text = "";
    private int _maxLength;

    public LineEdit()
    {
        FocusMode = FocusModeEnum.All;
    }

    public string Text
    {
        get => _text;
        set => _text = Limit(value ?? "");
    }

    public string PlaceholderText { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; }
    public bool Editable { get; set; } = true;
    public bool ClearButtonEnabled { get; set; }
    public bool Secret { get; set; }

    public int MaxLength
    {
        get => _maxLength;
        set
        {
            _maxLength = Math.Max(0, value);
            _text = Limit(_text);
        }
    }

    private string Limit(string s) => _maxLength > 0 && s.Length > _maxLength ? s.Substring(0, _maxLength) : s;

    public override void _GuiInput(InputEvent @event)
    {
        if (!Editable || @event is not InputEventKey { Pressed: true } key) return;
        // Keys are recognised here by their keycode, while Godot goes through the ui_text_submit
        // and ui_text_backspace input actions.
        if (key.Keycode is Key.Enter or Key.KpEnter)
        {
            TextSubmitted?.Invoke(_text);
        }
        else if (key.Keycode == Key.Backspace)
        {
            if (_text.Length == 0) return;
            // No caret is kept, so Backspace always removes the last character, while Godot
            // removes the one before the caret.
            _text = _text.Substring(0, _text.Length - 1);
            TextChanged?.Invoke(_text);
        }
        else if (key.Unicode >= 32 && !key.CtrlPressed && !key.AltPressed)
        {
            string typed = Limit(_text + char.ConvertFromUtf32((int)key.Unicode));
            if (typed == _text) return;
            _text = typed;
            TextChanged?.Invoke(_text);
        }
        else return;
        AcceptEvent();
    }
}
