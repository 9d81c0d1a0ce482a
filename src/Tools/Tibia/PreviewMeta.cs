namespace QubeQraft.Tools.Tibia;

/// <summary>Meta podglądu mapy (<see cref="TibiaPreview"/>): granice kafli, skala (kafli na piksel),
/// rozmiar obrazu, liczba kafli i czy granice przycięto do gęstej części.</summary>
public struct PreviewMeta
{
    public int MinX { get; set; }
    public int MinY { get; set; }
    public int MaxX { get; set; }
    public int MaxY { get; set; }
    public int MinZ { get; set; }
    public int MaxZ { get; set; }
    public int Scale { get; set; }
    public int ImgW { get; set; }
    public int ImgH { get; set; }
    public int Tiles { get; set; }
    public bool Cropped { get; set; }
}
