// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A dialog window (hidden until popped up) with plain texts. Confirmed/Canceled/CustomAction
// are raised by EmitSignal, by Enter in a registered LineEdit (OK), or by pressing a button made
// by AddButton (its action); OK hides the dialog before Confirmed is raised.

namespace Godot;

public partial class AcceptDialog : Window
{
    public new class SignalName : Window.SignalName
    {
        public static readonly StringName Confirmed = "confirmed";
        public static readonly StringName Canceled = "canceled";
        public static readonly StringName CustomAction = "custom_action";
    }

    public delegate void CustomActionEventHandler(StringName action);

    public event System.Action? Confirmed;
    public event System.Action? Canceled;
    public event CustomActionEventHandler? CustomAction;

    public AcceptDialog()
    {
        Visible = false;
    }

    public string DialogText { get; set; } = "";
    public string OkButtonText { get; set; } = "OK";

    public Button AddButton(string text, bool right = false, string action = "")
    {
        var button = new Button { Text = text };
        if (action.Length > 0) button.Pressed += () => CustomAction?.Invoke(action);
        AddChild(button, false, InternalMode.Back);
        return button;
    }

    public void RegisterTextEnter(LineEdit lineEdit)
    {
        lineEdit.TextSubmitted += _ => Ok();
    }

    private void Ok()
    {
        Hide();
        Confirmed?.Invoke();
    }
}

public partial class ConfirmationDialog : AcceptDialog
{
    public ConfirmationDialog() { }

    public string CancelButtonText { get; set; } = "Cancel";
}
