/*
 * Sells and restores the full version in lite builds. Initialize chooses one backend, subscribes
 * to its ownership, purchase and failure events, and starts it; BeginPurchase and Restore then
 * forward to that backend. Results come back through the private handlers, which unlock
 * Entitlements on success and report text through Status. The flag on Status is true for errors
 * and false for progress or success.
 */
#nullable enable
using System;
using Godot;

namespace QubeQraft.Core.Store;

public static class StoreBilling
{
    private static IStoreBilling? _backend;

    public static event Action<string, bool>? Status;

    public static bool Available => _backend?.Available ?? false;

    public static string StoreName => _backend?.StoreName ?? "";

    public static string? PriceLabel => _backend?.PriceLabel;

    public static void Initialize()
    {
        // Runs once, and only in lite builds; otherwise _backend stays null, Available is false
        // and StoreName is empty. Handlers are attached before the backend's Initialize because
        // that call may report ownership immediately.
        if (!(_backend != null) && Entitlements.IsLiteBuild)
        {
            _backend = ChooseBackend();
            _backend.OwnershipResolved += OnOwnership;
            _backend.Purchased += OnPurchased;
            _backend.Failed += OnFailed;
            try
            {
                _backend.Initialize();
            }
            catch (Exception ex)
            {
                // A backend whose Initialize throws is kept; only a warning is logged.
                GD.PushWarning("StoreBilling init failed: " + ex.Message);
            }
        }
    }

    private static IStoreBilling ChooseBackend()
    {
        // The editor and cheat-enabled builds always get the mock backend.
        if (Engine.IsEditorHint() || DevFlags.CheatsEnabled)
        {
            return new MockBilling();
        }
        string storeName;
        if (OS.HasFeature("steam"))
        {
            storeName = "Steam";
        }
        else
        {
            string name = OS.GetName();
            // Android, iOS and Windows each get their own store name, and any other OS gets a
            // generic label.
            storeName = ((name == "Android") ? "Google Play" : ((name == "iOS") ? "App Store" : ((!(name == "Windows")) ? "sklep" : "Microsoft Store")));
        }
        return new PluginBilling(storeName);
    }

    public static void BeginPurchase()
    {
        if (_backend == null)
        {
            Status?.Invoke("Zakup niedostępny w tej wersji.", true);
        }
        else if (!_backend.Available)
        {
            Status?.Invoke(_backend.StoreName + " niedostępny — spróbuj później.", true);
        }
        else
        {
            Status?.Invoke("Łączenie ze sklepem…", false);
            _backend.Purchase();
        }
    }

    public static void Restore()
    {
        // Unlike BeginPurchase, a missing backend and an unavailable one share a single message
        // here.
        if (_backend == null || !_backend.Available)
        {
            Status?.Invoke("Przywracanie niedostępne w tej wersji.", true);
        }
        else
        {
            Status?.Invoke("Przywracanie zakupu…", false);
            _backend.Restore();
        }
    }

    private static void OnOwnership(bool owns)
    {
        // Any positive ownership answer grants the full version. This includes the query
        // PluginBilling sends during Initialize, so an existing owner is unlocked at startup.
        if (owns)
        {
            Grant("Zakup przywrócony — pełna wersja aktywna.");
        }
        else
        {
            Status?.Invoke("Nie znaleziono zakupu do przywrócenia.", false);
        }
    }

    private static void OnPurchased()
    {
        Grant("Dziękujemy! Pełna wersja odblokowana.");
    }

    private static void OnFailed(string? reason)
    {
        Status?.Invoke(reason ?? "Zakup nieudany.", true);
    }

    private static void Grant(string message)
    {
        Entitlements.SetPurchased(owned: true);
        Status?.Invoke(message, false);
    }
}
