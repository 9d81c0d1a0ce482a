#nullable enable
using System;

namespace QubeQraft.Core.Store;

/// <summary>
/// One store backend (mock or native plugin) behind <see cref="StoreBilling"/>.
/// </summary>
public interface IStoreBilling
{
    bool Available { get; }

    string StoreName { get; }

    string? PriceLabel { get; }

    event Action<bool>? OwnershipResolved;

    event Action? Purchased;

    event Action<string>? Failed;

    void Initialize();

    void QueryOwnership();

    void Purchase();

    void Restore();
}
