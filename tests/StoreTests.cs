using System.Collections.Generic;
using QubeQraft.Core;
using QubeQraft.Core.Store;
using Xunit;

namespace QubeQraft.Tests;

public class StoreTests
{
    [Fact]
    public void LiteBuildPurchaseStaysUnpaidWithoutStorePlugin()
    {
        var statuses = new List<(string Text, bool Error)>();
        void OnStatus(string text, bool error) => statuses.Add((text, error));
        DevFlags.CheatsEnabled = false;
        Entitlements.SetLiteBuild(true);
        StoreBilling.Status += OnStatus;
        try
        {
            StoreBilling.Initialize();
            StoreBilling.BeginPurchase();
            StoreBilling.Restore();
        }
        finally { StoreBilling.Status -= OnStatus; }

        Assert.False(StoreBilling.Available);
        Assert.Equal(2, statuses.Count);
        Assert.All(statuses, s => Assert.True(s.Error));
        Assert.Contains("niedostępny", statuses[0].Text);
        Assert.True(Entitlements.LiteCapped);
        Assert.False(Entitlements.FullVersion);
        Entitlements.SetLiteBuild(false);
    }
}
