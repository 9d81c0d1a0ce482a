/*
 * Holds product identifiers for each store and picks the one for the running platform.
 */
using Godot;

namespace QubeQraft.Core.Store;

public static class StoreProducts
{
    public const string GooglePlay = "qubelands_full_unlock";

    public const string MicrosoftStore = "QubelandsFullUnlock";

    public const string AppStore = "org.syrivel.qubelands.full_unlock";

    public const string SteamDlcAppId = "0";

    public static string ForCurrentStore()
    {
        if (OS.HasFeature("steam"))
        {
            return "0";
        }
        string name = OS.GetName();
        // Checks in the same order as StoreBilling.ChooseBackend: the steam feature first, then
        // the OS name. An OS other than Android, iOS or Windows falls back to the GooglePlay id.
        return (name == "Android") ? "qubelands_full_unlock" : ((name == "iOS") ? "org.syrivel.qubelands.full_unlock" : ((!(name == "Windows")) ? "qubelands_full_unlock" : "QubelandsFullUnlock"));
    }
}
