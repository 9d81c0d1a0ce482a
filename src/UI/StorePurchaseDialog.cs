using Godot;
using QubeQraft.Core;
using QubeQraft.Core.Store;

namespace QubeQraft.UI;

/// <summary>
/// The "full version" sales sheet: a modal that explains Lite, shows the store price and buys / restores the
/// full version. Kept deliberately small (plain Godot dialog) so any scene can open it.
/// </summary>
public static class StorePurchaseDialog
{
    public static bool ShouldOffer => Entitlements.LiteCapped;

    /// <summary>Show the sales sheet on <paramref name="context"/>'s owner root. No-op if already full version.</summary>
    public static void Open(Node context)
    {
        if (context is null || !GodotObject.IsInstanceValid(context)) return;
        // Full-version owners never see the sheet.
        if (Entitlements.FullVersion) return;

        string storeName = StoreBilling.StoreName;
        string price = StoreBilling.PriceLabel;
        // An empty price or store name drops the line or suffix instead of showing blanks.
        string priceLine = string.IsNullOrEmpty(price) ? "" : $"\nCena: {price}";
        string suffix = string.IsNullOrEmpty(storeName) ? "" : $" ({storeName})";

        var dlg = new ConfirmationDialog
        {
            Title = "Pełna wersja Qubelands",
            DialogText = "Wersja Lite pozwala grać do poziomu 8. Zdobyte doświadczenie " +
                         "jest zachowane — po zakupie Twoja postać awansuje dalej na tym samym sejwie, bez limitu poziomu." + priceLine,
            OkButtonText = "Kup pełną wersję" + suffix,
            CancelButtonText = "Może później",
            ProcessMode = Node.ProcessModeEnum.Always,
        };
        // Restore is a custom action, so it neither confirms nor cancels the dialog.
        dlg.AddButton("Przywróć zakup", right: true, action: "restore");
        dlg.Confirmed += StoreBilling.BeginPurchase;
        dlg.CustomAction += (StringName action) =>
        {
            if (action == "restore") StoreBilling.Restore();
            // A custom button does not close the dialog by itself, so it is freed here.
            dlg.QueueFree();
        };
        dlg.Canceled += dlg.QueueFree;
        // QueueFree is deferred, so BeginPurchase still runs on the same confirm.
        dlg.Confirmed += dlg.QueueFree;

        // Must live outside the modal gameplay scene so it isn't torn down with it.
        context.GetTree().Root.AddChild(dlg);
        dlg.PopupCentered();
    }
}
