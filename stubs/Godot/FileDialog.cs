// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// No file browser opens here: the mode, filters and names are plain values, and a choice is
// EmitSignal(SignalName.FileSelected, path).

namespace Godot;

public partial class FileDialog : ConfirmationDialog
{

    public enum FileModeEnum : long { OpenFile = 0, OpenFiles = 1, OpenDir = 2, OpenAny = 3, SaveFile = 4 }

    public enum AccessEnum : long { Resources = 0, Userdata = 1, Filesystem = 2 }

    public delegate void FileSelectedEventHandler(string path);

    public event FileSelectedEventHandler? FileSelected;

    public FileDialog() { }

    public FileModeEnum FileMode { get; set; } = FileModeEnum.SaveFile;
    public AccessEnum Access { get; set; }
    public string[] Filters { get; set; } = System.Array.Empty<string>();
    public string CurrentFile { get; set; } = "";
}
