namespace QubeQraft.Data;

/// <summary>
/// Rejestr jednej kategorii danych: JsonContentLoader czyści go i wczytuje po kolei każdy
/// plik res://data/&lt;Category&gt;/*.json.
/// </summary>
public interface IContentRegistry
{
    string Category { get; }
    void Clear();
    void LoadFromJson(string json, string sourcePath);
}
