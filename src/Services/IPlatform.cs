namespace Calvefen.Services;

/// <summary>
/// Everything platform-specific the apps need — window handling, file pickers,
/// hotkeys, explorer.
/// </summary>
public interface IPlatformBridge
{
    /// <summary>Global hotkeys registered by the OS.</summary>
    event EventHandler<HotkeyEventArgs>? Hotkey;

    /// <summary>Files dropped onto the app window (paths, in drop order).</summary>
    event Action<IReadOnlyList<string>>? Dropped;

    /// <summary>True while files are dragged over the window (for the drop overlay).</summary>
    event Action<bool>? DragHover;

    /// <summary>Ctrl + scroll wheel anywhere in the window.</summary>
    event Action<double>? CtrlWheel;

    bool IsFullScreen { get; }
    /// <summary>
    /// Must be called with the MAUI window before the events or window operations are used.
    /// </summary>
    void Attach(Microsoft.Maui.Controls.Window window);
    void SetFullScreen(bool on);
    void BringToFront();
    Task<string?> PickFolderAsync();
    Task<IReadOnlyList<string>> PickPdfsAsync(bool multiple);
    Task<IReadOnlyList<string>> PickImagesAsync(bool multiple);
    /// <summary>
    /// Returns null when the user cancels the dialog.
    /// </summary>
    Task<string?> PickSavePathAsync(string suggestedFileName, string extension, string typeName);
    void ShowInExplorer(string path);
    void OpenFile(string path);
    void OpenUri(string uri);
    /// <summary>Asks Windows for an in-store rating. Windows decides whether to show anything.</summary>
    Task RequestReviewAsync();
}

/// <summary>Buys the Pro add-on through the Microsoft Store.</summary>
public interface IStoreService
{
    Task<bool> IsProOwnedAsync();

    /// <summary>success + a user-facing message.</summary>
    Task<(bool ok, string message)> PurchaseAsync(string storeId);
}

/// <summary>Store product ID of the Pro add-on.</summary>
public static class ProAddOn
{
    /// <summary>
    /// Placeholder-style identifier. It has to match the add-on's product ID in the Store listing
    /// for purchases to resolve.
    /// </summary>
    public const string StoreId = "PRO_ADDON_STOREID";
}

/// <summary>Pro yearly add-on.</summary>
public static class ProYearlyAddOn
{
    public const string StoreId = "PRO_YEARLY_ADDON_STOREID";
}

/// <summary>Pro lifetime add-on.</summary>
public static class LifetimeAddOn
{
    public const string StoreId = "LIFETIME_ADDON_STOREID";
}
