/*
 * Exercises the lite build's store path: without a store plugin the billing calls stay unavailable
 * and only report errors, the main menu shows those answers in its status line, and a save above
 * the lite level cap loads back capped. Entitlements and DevFlags are static, so each test sets
 * the lite flag itself and clears it again.
 */
using System.Collections.Generic;
using Godot;
using QubeQraft.Character;
using QubeQraft.Core;
using QubeQraft.Core.Store;
using QubeQraft.Persistence;
using Xunit;

namespace QubeQraft.Tests;

public class StoreTests
{
    [Fact]
    public void LiteBuildPurchaseStaysUnpaidWithoutStorePlugin()
    {
        var statuses = new List<(string Text, bool Error)>();
        // A named local function, so the very same delegate can be unsubscribed in the finally
        // block.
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
        // Three calls but two statuses: one of Initialize, BeginPurchase or Restore reports
        // nothing, and both reports that do arrive are errors.
        Assert.Equal(2, statuses.Count);
        Assert.All(statuses, s => Assert.True(s.Error));
        Assert.Contains("niedostępny", statuses[0].Text);
        Assert.True(Entitlements.LiteCapped);
        Assert.False(Entitlements.FullVersion);
        Entitlements.SetLiteBuild(false);
    }

    [Fact]
    public void LiteMenuShowsTheStoreAnswersInItsStatusLine()
    {
        var tree = GameHost.Start("--lite");
        try
        {
            UiTests.Press(tree.Root, "💎 Pełna wersja");
            // Confirming the dialog takes the purchase path; the later CustomAction with "restore"
            // takes the restore path, and each answer must appear as a label.
            UiTests.Find<ConfirmationDialog>(tree.Root).EmitSignal(AcceptDialog.SignalName.Confirmed);
            Assert.NotNull(UiTests.Find<Label>(tree.Root, "sklep niedostępny — spróbuj później."));
            UiTests.Press(tree.Root, "💎 Pełna wersja");
            UiTests.Find<ConfirmationDialog>(tree.Root).EmitSignal(AcceptDialog.SignalName.CustomAction, "restore");
            Assert.NotNull(UiTests.Find<Label>(tree.Root, "Przywracanie niedostępne w tej wersji."));
        }
        finally { Entitlements.SetLiteBuild(false); }
    }

    [Fact]
    public void LiteBuildPlaysNoCharacterAboveTheCapWhateverTheSaveSays()
    {
        GameHost.Start("--lite");
        try
        {
            var c = CharacterStats.CreateForClass("knight", "Zbyszko");
            (c.Level, c.Exp) = (20, 5000);
            // Saved at level 20 first; the local copy is then lowered to the cap and recomputed
            // only to produce the expected values for the comparison.
            CharacterSaveManager.Save(c);
            c.Level = Entitlements.LiteLevelCap;
            c.Recompute(full: true);
            // Stats of the capped level; the EXP is kept, banked until a purchase.
            var back = CharacterSaveManager.Load(c.Name);
            Assert.Equal((c.Level, 5000L, c.MaxHealth), (back.Level, back.Exp, back.MaxHealth));
        }
        finally { Entitlements.SetLiteBuild(false); }
    }
}
