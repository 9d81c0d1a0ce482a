using Godot;

namespace QubeQraft.Structures;

/// <summary>Umieszczenie jednego modułu WFC: klucz szablonu, obrót i koordynat tile'a w siatce.</summary>
public readonly record struct WfcPlacement(string TemplateKey, int Yaw, Vector3I TileCoord);
