using System;
using System.IO;
using Godot;

namespace QubeQraft.Persistence;

/// <summary>
/// Bezpiecznik I/O gry (integralność zapisów): zapis przez plik tymczasowy i
/// atomową podmianę, żeby awaria (crash/wyłączenie w środku) zostawiła STARĄ, kompletną
/// wersję pliku — nigdy pół-napisaną.
/// </summary>
public static class SaveIo
{
    /// <summary>
    /// The temp file sits beside its target, so the later replace stays within one folder.
    /// </summary>
    public static string TempPath(string userPath) => userPath + ".tmp";

    /// <summary>Podmienia cel plikiem tymczasowym atomowo; przy awarii stary plik zostaje.</summary>
    public static void ReplaceAtomic(string tmpUserPath, string dstUserPath)
    {
        string tmpOs = ProjectSettings.GlobalizePath(tmpUserPath);
        string dstOs = ProjectSettings.GlobalizePath(dstUserPath);
        // Replace needs an existing target and Move needs a missing one, hence the existence
        // check.
        try
        {
            if (File.Exists(dstOs))
                File.Replace(tmpOs, dstOs, null);
            else
                File.Move(tmpOs, dstOs);
        }
        catch (Exception ex)
        {
            GD.PushWarning($"SaveIo: atomowa podmiana nieudana ({ex.Message}); kopiuję awaryjnie.");
            // This copy is not atomic; it runs only after the atomic path has failed.
            try { File.Copy(tmpOs, dstOs, true); File.Delete(tmpOs); }
            catch (Exception e2) { GD.PushError($"SaveIo: finalizacja zapisu nieudana: {e2.Message}"); }
        }
    }
}
