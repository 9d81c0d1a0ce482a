/*
 * Forwards store requests to an engine singleton registered under SingletonName and turns its
 * signals into the IStoreBilling events. The constructor picks the product id for the running
 * platform and looks the singleton up. If the singleton is absent, Available is false, Purchase
 * and Restore fail at once, and every other call does nothing. Initialize must run before any of
 * the singleton's signals reach this object.
 */
using Godot;
using Godot.Collections;

namespace QubeQraft.Core.Store;

public sealed class PluginBilling : IStoreBilling
{
    public const string SingletonName = "QQStoreBilling";

    private readonly string _productId;

    private readonly GodotObject? _plugin;

    private bool _initialized;

    public bool Available => _plugin != null;

    public string StoreName { get; }

    public string? PriceLabel { get; private set; }

    public event System.Action<bool>? OwnershipResolved;

    public event System.Action? Purchased;

    public event System.Action<string>? Failed;

    public PluginBilling(string storeName)
    {
        StoreName = storeName;
        _productId = StoreProducts.ForCurrentStore();
        if (Engine.HasSingleton(SingletonName))
        {
            _plugin = Engine.GetSingleton(SingletonName);
        }
    }

    public void Initialize()
    {
        // Runs at most once, so handlers are never connected twice. Signals are connected before
        // qq_init and the first ownership query, so that replies raised during those calls are
        // already handled.
        if (!(_plugin == null) && !_initialized)
        {
            _initialized = true;
            TryConnect("qq_ownership", Callable.From((bool owns) => OnOwnership(owns)));
            TryConnect("qq_purchased", Callable.From(OnPurchased));
            TryConnect("qq_failed", Callable.From((string reason) => OnFailed(reason)));
            TryConnect("qq_price", Callable.From((string label) => OnPrice(label)));
            SafeCall("qq_init", _productId);
            SafeCall("qq_query_ownership");
        }
    }

    public void QueryOwnership()
    {
        SafeCall("qq_query_ownership");
    }

    public void Purchase()
    {
        if (_plugin == null)
        {
            // Without the singleton no qq_failed signal can ever arrive, so the failure is
            // reported here directly.
            Failed?.Invoke("Sklep niedostępny na tym urządzeniu.");
        }
        else
        {
            SafeCall("qq_purchase");
        }
    }

    public void Restore()
    {
        if (_plugin == null)
        {
            Failed?.Invoke("Sklep niedostępny na tym urządzeniu.");
        }
        else
        {
            SafeCall("qq_restore");
        }
    }

    private void OnOwnership(bool owns)
    {
        OwnershipResolved?.Invoke(owns);
    }

    private void OnPurchased()
    {
        Purchased?.Invoke();
    }

    private void OnFailed(string reason)
    {
        // A null or empty reason from the plugin is replaced by a default message.
        Failed?.Invoke(string.IsNullOrEmpty(reason) ? "Zakup nieudany." : reason);
    }

    private void OnPrice(string label)
    {
        // PriceLabel stays null until the plugin emits qq_price.
        PriceLabel = label;
    }

    private void TryConnect(StringName signal, Callable target)
    {
        // A signal the plugin does not declare is skipped silently, and the matching event is then
        // never raised.
        if (_plugin != null && _plugin.HasSignal(signal))
        {
            _plugin.Connect(signal, target);
        }
    }

    private void SafeCall(StringName method, params Variant[] args)
    {
        // A method the plugin lacks is skipped with no event and no error. The arguments are
        // packed into a Godot array because Callv takes them that way.
        if (_plugin != null && _plugin.HasMethod(method))
        {
            _plugin.Callv(method, new Godot.Collections.Array(args));
        }
    }
}
