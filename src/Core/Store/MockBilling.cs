/*
 * Stands in for a real store and answers each request at once, raising its event synchronously
 * inside the call.
 */
#nullable enable
using System;

namespace QubeQraft.Core.Store;

public sealed class MockBilling : IStoreBilling
{
    public bool Available => true;

    public string StoreName => "Test (dev)";

    public string PriceLabel => "0,00 zł";

    public event Action<bool>? OwnershipResolved;

    public event Action? Purchased;

    public event Action<string>? Failed;

    public void Initialize()
    {
    }

    /// <summary>
    /// Reports the current Entitlements.Purchased value, while Restore below always reports
    /// ownership.
    /// </summary>
    public void QueryOwnership()
    {
        OwnershipResolved?.Invoke(Entitlements.Purchased);
    }

    public void Purchase()
    {
        Purchased?.Invoke();
    }

    public void Restore()
    {
        OwnershipResolved?.Invoke(true);
    }

    /// <summary>
    /// Lets internal code raise the Failed event by hand.
    /// </summary>
    internal void SimulateFailure(string why)
    {
        Failed?.Invoke(why);
    }
}
