using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Persistence;

namespace QubeQraft.Structures;

/// <summary>
/// Plikowa biblioteka szablonów — 1 szablon = 1 plik <c>user://templates/&lt;key&gt;.json</c>. Pliki to
/// jednostka wymiany: import JSON, eksport/import plików OS oraz promocja do <c>res://data</c>.
/// Zapis atomowy (tmp + rename).
/// </summary>
public sealed class TemplateStore
{
	public const string Dir = "user://templates";

	/// <summary>Cache nagłówków <c>TemplateJson.Meta</c> — unieważniany po
	/// <see cref="Save"/>/<see cref="Delete"/> albo przy zmianie liczby plików w katalogu.</summary>
	private List<TemplateJson.Meta> _metaCache;
	/// <summary>
	/// Set when a save or delete goes through, so the next AllMeta rebuilds the cache even if the
	/// file count stayed the same.
	/// </summary>
	private bool _metaDirty;
	/// <summary>
	/// -1 never matches a real count, so the first AllMeta call always builds the cache.
	/// </summary>
	private int _metaFileCount = -1;

	private static void EnsureDir()
	{
		if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
	}

	/// <summary>
	/// Two keys that sanitize to the same name share one file, and the later save overwrites the
	/// earlier one.
	/// </summary>
	private static string PathFor(string key) => Dir + "/" + Sanitize(key) + ".json";

	/// <summary>Klucz → bezpieczny znak do nazwy pliku (literówka nie może zrobić pliku w <c>../</c>).</summary>
	public static string Sanitize(string key)
	{
		// Blank keys all map to the one file name "unnamed".
		if (string.IsNullOrWhiteSpace(key)) return "unnamed";
		// Example: " My House! " becomes "my_house_". Every character outside a-z, 0-9, '-' and
		// '_' becomes '_', so '/' and '.' can never leave the directory.
		var cs = key.Trim().ToLowerInvariant().ToCharArray();
		for (var i = 0; i < cs.Length; i++)
		{
			char ch = cs[i];
			bool ok = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_';
			if (!ok) cs[i] = '_';
		}
		return new string(cs);
	}

	// --- zapis/odczyt ---

	/// <summary>Zapisz (nadpisuje o ile istnieje) szablon pod <c>Key</c>. false przy błędzie zapisu.</summary>
	/// <remarks>Atomowy zapis — tmp + rename; cache nagłówków unieważniany po udanym zapisie.</remarks>
	public bool Save(StructureTemplate t)
	{
		if (t == null || string.IsNullOrWhiteSpace(t.Key)) return false;
		EnsureDir();
		string path = PathFor(t.Key);
		// Writing to a temp file first and then replacing means a failed write leaves the previous
		// file in place.
		string tmp = SaveIo.TempPath(path);
		try
		{
			string json = TemplateJson.Serialize(t);
			using (var fa = FileAccess.Open(tmp, FileAccess.ModeFlags.Write))
			{
				if (fa == null)
				{
					GD.PushWarning($"TemplateStore: nie można otworzyć {tmp} ({FileAccess.GetOpenError()})");
					return false;
				}
				fa.StoreString(json);
			}
			// The cache is flagged only after the replace, so a save that throws leaves the cache
			// as it was.
			SaveIo.ReplaceAtomic(tmp, path);
			_metaDirty = true;
			return true;
		}
		catch (Exception ex)
		{
			GD.PushWarning("TemplateStore: zapis '" + t.Key + "' nieudany: " + ex.Message);
			return false;
		}
	}

	/// <summary>Tylko nagłówki (<see cref="TemplateJson.Meta"/>) — lista szablonów bez
	/// dekodowania pełnych danych; opcjonalnie przefiltrowane po <c>TileSet</c>.</summary>
	public System.Collections.Generic.List<TemplateJson.Meta> AllMeta(string tileSet = null)
	{
		if (!DirAccess.DirExistsAbsolute(Dir)) return new System.Collections.Generic.List<TemplateJson.Meta>();
		var files = DirAccess.GetFilesAt(Dir) ?? System.Array.Empty<string>();
		int jsonCount = 0;
		foreach (var f in files)
			if (f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) jsonCount++;
		// Only the count of .json files is compared, so an edit from outside that keeps the count
		// goes unnoticed until a Save or Delete sets the dirty flag.
		if (_metaCache == null || _metaDirty || jsonCount != _metaFileCount)
		{
			_metaCache = new System.Collections.Generic.List<TemplateJson.Meta>();
			foreach (var f in files)
			{
				if (!f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
				try
				{
					using var fa = FileAccess.Open(Dir + "/" + f, FileAccess.ModeFlags.Read);
					if (fa == null) continue;
					// zbyt duży plik szablonu pomijamy zamiast wczytać do stringa.
					if (fa.GetLength() > 96UL * 1048576UL)
					{
						GD.PushWarning($"TemplateStore: pomijam {f} — plik {fa.GetLength() / 1048576UL} MB " +
							"za duży (skasuj go; import pół mapy jest nieużywalny).");
						continue;
					}
					// A header that fails to parse is skipped with a warning, so one bad file does
					// not empty the whole list.
					_metaCache.Add(TemplateJson.DeserializeMeta(fa.GetAsText()));
				}
				catch (Exception ex) { GD.PushWarning("TemplateStore: pomijam nagłówek " + f + ": " + ex.Message); }
			}
			// Skipped or unreadable files still count here, so they do not trigger a rebuild on
			// every call.
			_metaFileCount = jsonCount;
			_metaDirty = false;
		}
		// With no filter the cached list itself is returned, so a caller that changes it changes
		// the cache until the next rebuild.
		if (tileSet == null) return _metaCache;
		var filtered = new System.Collections.Generic.List<TemplateJson.Meta>();
		foreach (var m in _metaCache)
			if (string.Equals(m.TileSet, tileSet, StringComparison.OrdinalIgnoreCase)) filtered.Add(m);
		return filtered;
	}

	/// <summary>Odczytaj szablon o kluczu. null = brak / uszkodzony plik (popchnięte warningiem).</summary>
	public StructureTemplate Load(string key)
	{
		string path = PathFor(key);
		if (!FileAccess.FileExists(path)) return null;
		return LoadPath(path);
	}

	private static StructureTemplate LoadPath(string path)
	{
		try
		{
			using var fa = FileAccess.Open(path, FileAccess.ModeFlags.Read);
			if (fa == null) return null;
			return TemplateJson.Deserialize(fa.GetAsText());
		}
		catch (Exception ex)
		{
			GD.PushWarning("TemplateStore: pomijam uszkodzony szablon " + path + ": " + ex.Message);
			return null;
		}
	}

	/// <summary>Wszystkie wczytywalne szablony z biblioteki; opcjonalnie przefiltrowane po <c>TileSet</c> (dla WFC = jeden zestaw).</summary>
	public System.Collections.Generic.List<StructureTemplate> All(string tileSet = null)
	{
		var list = new System.Collections.Generic.List<StructureTemplate>();
		if (!DirAccess.DirExistsAbsolute(Dir)) return list;
		// Unlike AllMeta this has no cache and fully deserializes every file on each call.
		foreach (var f in DirAccess.GetFilesAt(Dir))
		{
			if (!f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
			var s = LoadPath(Dir + "/" + f);
			if (s != null && (tileSet == null || string.Equals(s.TileSet, tileSet, StringComparison.OrdinalIgnoreCase)))
				list.Add(s);
		}
		return list;
	}

	/// <summary>Usuń szablon o kluczu. false = brak pliku albo błąd usuwania.</summary>
	public bool Delete(string key)
	{
		string path = PathFor(key);
		if (!FileAccess.FileExists(path)) return false;
		var err = DirAccess.RemoveAbsolute(path);
		// The cache is flagged only when the remove succeeds.
		if (err == Error.Ok) _metaDirty = true;
		return err == Error.Ok;
	}

	// --- JSON ---

	public string ToJson(StructureTemplate t) => TemplateJson.Serialize(t);

	/// <summary>Wczytaj szablon z JSON + zapisz w bibliotece. Zwraca szablon lub null.</summary>
	public StructureTemplate ImportJson(string json)
	{
		var t = TemplateJson.Deserialize(json);
		Save(t); // dodaj do biblioteki
		return t;
	}

	// --- pliki (jawny eksport/import ścieżka OS) ---
	// user:// jest sandboxowane; pliki OS = widoczne z menedżera plików i do przekazania innemu graczowi.

	/// <summary>Zapisz szablon do wskazanego pliku OS (absolutna, np. <c>D:/moje.json</c>). false przy błędzie.</summary>
	public bool ExportToOsPath(StructureTemplate t, string osPath)
	{
		if (t == null || string.IsNullOrWhiteSpace(osPath)) return false;
		// Any exception from the file system becomes false plus a warning, so callers only see the
		// bool.
		try { System.IO.File.WriteAllText(osPath, TemplateJson.Serialize(t)); return true; }
		catch (Exception ex) { GD.PushWarning("TemplateStore: eksport do '" + osPath + "' nieudany: " + ex.Message); return false; }
	}

	/// <summary>Wczytaj szablon z pliku OS i dodaj do biblioteki. Zwraca szablon lub null.</summary>
	public StructureTemplate ImportFromOsPath(string osPath)
	{
		try
		{
			string json = System.IO.File.ReadAllText(osPath);
			return ImportJson(json); // parsuje + Save do user://templates
		}
		catch (Exception ex) { GD.PushWarning("TemplateStore: import z '" + osPath + "' nieudany: " + ex.Message); return null; }
	}

	/// <summary>Zapisz szablon do <c>res://data/&lt;category&gt;/&lt;key&gt;.json</c>. NIE ścieżka produkcyjna
	/// (res:// jest zapisywalne TYLKO z edytora Godota; w exporcie failuje warningiem).</summary>
	public bool PromoteToResData(StructureTemplate t, string category = "templates")
	{
		if (t == null || string.IsNullOrWhiteSpace(t.Key)) return false;
		var dirPath = "res://data/" + category;
		var path = dirPath + "/" + Sanitize(t.Key) + ".json";
		try
		{
			if (!DirAccess.DirExistsAbsolute(dirPath)) DirAccess.MakeDirRecursiveAbsolute(dirPath);
			using var fa = FileAccess.Open(path, FileAccess.ModeFlags.Write);
			if (fa == null)
			{
				GD.PushWarning($"TemplateStore: promocja do {path} nieudana " +
					$"({FileAccess.GetOpenError()}) — res:// jest zapisywalne tylko z edytora Godota.");
				return false;
			}
			fa.StoreString(TemplateJson.Serialize(t));
			GD.Print($"TemplateStore: wypromowano '{t.Key}' do {path} (skomituj do repo).");
			return true;
		}
		catch (Exception ex)
		{
			GD.PushWarning("TemplateStore: promocja '" + t.Key + "' nieudana: " + ex.Message);
			return false;
		}
	}
}
