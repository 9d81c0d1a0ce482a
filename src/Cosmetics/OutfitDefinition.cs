namespace QubeQraft.Cosmetics;

/// <summary>Strój postaci (data/outfits/*.json).</summary>
public sealed class OutfitDefinition
{
    public string Key;
    public string DisplayName;
    /// <summary>Nie sprzedawany w garderobie (np. formy z czarów).</summary>
    public bool Hidden;
    /// <summary>Zabarwienie modelu [r, g, b].</summary>
    public float[] Tint;
    /// <summary>Cena w klejnotach; 0 = darmowy.</summary>
    public int Price;
    /// <summary>Model: pełna ścieżka res:// albo nazwa pliku w res://assets/models/player/.</summary>
    public string Model;
    public float ModelYaw;

    /// <summary>Ścieżka sceny modelu; null = model domyślny.</summary>
    public string ModelPath()
    {
        if (string.IsNullOrEmpty(Model)) return null;
        if (Model.StartsWith("res://")) return Model;
        string path = "res://assets/models/player/" + Model;
        return System.IO.Path.HasExtension(Model) ? path : path + ".gltf";
    }
}
