// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A graph of GraphNode children and the connections between their ports (a plain list). No
// dragging or keyboard editing happens here: the requests are raised through EmitSignal.
using System.Collections.Generic;

namespace Godot;

public partial class GraphEdit : Control
{

    public delegate void ConnectionRequestEventHandler(StringName fromNode, long fromPort, StringName toNode, long toPort);
    public delegate void DisconnectionRequestEventHandler(StringName fromNode, long fromPort, StringName toNode, long toPort);
    public delegate void DeleteNodesRequestEventHandler(Collections.Array<StringName> nodes);
    public delegate void NodeSelectedEventHandler(Node node);

    public event ConnectionRequestEventHandler? ConnectionRequest;
    public event DisconnectionRequestEventHandler? DisconnectionRequest;
    public event DeleteNodesRequestEventHandler? DeleteNodesRequest;
    public event NodeSelectedEventHandler? NodeSelected;

    private readonly List<(string from, int fromPort, string to, int toPort)> _connections = new();

    public GraphEdit()
    {
        FocusMode = FocusModeEnum.All;
        ClipContents = true;
    }

    public bool RightDisconnects { get; set; }

    public Error ConnectNode(StringName fromNode, int fromPort, StringName toNode, int toPort, bool keepAlive = false)
    {
        var c = ((string)fromNode, fromPort, (string)toNode, toPort);
        if (!_connections.Contains(c)) _connections.Add(c);
        QueueRedraw();
        return Error.Ok;
    }

    public void DisconnectNode(StringName fromNode, int fromPort, StringName toNode, int toPort)
    {
        _connections.Remove(((string)fromNode, fromPort, (string)toNode, toPort));
        QueueRedraw();
    }

    public void ClearConnections()
    {
        _connections.Clear();
        QueueRedraw();
    }
}

public partial class GraphElement : Container
{
    public new class SignalName : Container.SignalName
    {
        public static readonly StringName Dragged = "dragged";
    }

    public delegate void DraggedEventHandler(Vector2 from, Vector2 to);

    public event DraggedEventHandler? Dragged;

    public GraphElement() { }

    public Vector2 PositionOffset { get; set; }
}

public partial class GraphNode : GraphElement
{
    public GraphNode() { }

    public string Title { get; set; } = "";

    /// <summary>
    /// The body is empty in this stub, so every argument is ignored and no port is set up, unlike
    /// Godot, where SetSlot enables the slot's left and right ports and sets their types and
    /// colours.
    /// </summary>
    public void SetSlot(int slotIndex, bool enableLeftPort, int typeLeft, Color colorLeft, bool enableRightPort, int typeRight, Color colorRight,
        Texture2D? customIconLeft = null, Texture2D? customIconRight = null, bool drawStylebox = true)
    {
    }
}
