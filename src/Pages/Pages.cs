/*
 * Declares the contract tool pages call back into for navigation, dialogs, opening documents or
 * tools, and password prompts. Also names the app's sections and tools, the icon glyph codes and
 * the free-tier limits. Confirm and Prompt hand results to callbacks rather than returning them;
 * only AskPasswordAsync is awaited.
 */
using Calvefen.Engine;

namespace Calvefen.Pages;

/// <summary>Cross-page actions and bits the tools need.</summary>
public interface IHost
{
    void Navigate(Section section);
    void ShowPro(ProRequest request);
    /// <summary>
    /// Nothing is returned; any follow-up work belongs in onYes.
    /// </summary>
    void Confirm(string message, string yesText, Action onYes);
    void Toast(string text);
    /// <summary>A one-line text box (secret masks it).</summary>
    void Prompt(string title, Action<string> onOk, bool secret = false, string initial = "");
    /// <summary>Opens a document in the reader.</summary>
    void OpenDocument(string path, int page = 0);
    /// <summary>Opens a tool with its inputs already staged.</summary>
    void OpenTool(ToolKind tool, IReadOnlyList<string>? files = null);
    /// <summary>
    /// Unlike Prompt and Confirm this is awaited and returns a bool, so a caller can wait for the
    /// outcome before retrying an open. The wrong flag lets the host know a previous attempt
    /// failed.
    /// </summary>
    Task<bool> AskPasswordAsync(string path, bool wrong);
}

/// <summary>Top-level areas of the app.</summary>
public enum Section
{
    Tools,
    Reader,
    Settings
}

/// <summary>The tools on offer.</summary>
public enum ToolKind
{
    /// <summary>
    /// One value per tool; OpenTool takes these to choose which tool to show.
    /// </summary>
    Merge,
    Split,
    Organize,
    Compress,
    Sign,
    ImagesToPdf,
    PdfToImages,
    PageNumbers,
    Watermark,
    Protect,
    Unlock,
    Ocr,
    ExtractText,
    Properties
}

/// <summary>Segoe MDL2 glyph codes (UWP/WinUI range).</summary>
public static class Glyphs
{
    /// <summary>
    /// Each value is a single code point of the icon font. Some names share one: Copy and Merge are
    /// E8C8, Document and Insert E8A5, Checkbox and Square E739, Compress and BackToWindow E73F.
    /// </summary>
    public const string Photo = "\uE8B9";
    public const string Folder = "\uE8B7";
    public const string FolderOpen = "\uE838";
    public const string Settings = "\uE713";
    public const string Star = "\uE734";
    public const string StarFill = "\uE735";
    public const string Back = "\uE72B";
    public const string Left = "\uE76B";
    public const string Right = "\uE76C";
    public const string Up = "\uE70E";
    public const string Down = "\uE70D";
    public const string MoveUp = "\uE74A";
    public const string MoveDown = "\uE74B";
    public const string ZoomIn = "\uE8A3";
    public const string ZoomOut = "\uE71F";
    public const string Fit = "\uE9A6";
    public const string FullScreen = "\uE740";
    public const string BackToWindow = "\uE73F";
    public const string Rotate = "\uE7AD";
    public const string RotateLeft = "\uE80C";
    public const string Info = "\uE946";
    public const string Delete = "\uE74D";
    public const string Close = "\uE711";
    public const string Add = "\uE710";
    public const string Check = "\uE8FB";
    public const string CheckMark = "\uE73E";
    public const string Play = "\uE768";
    public const string Stop = "\uE71A";
    public const string SelectAll = "\uE8B3";
    public const string Document = "\uE8A5";
    public const string Page = "\uE7C3";
    public const string Lock = "\uE72E";
    public const string Unlock = "\uE785";
    public const string Warning = "\uE7BA";
    public const string Error = "\uE783";
    public const string Calendar = "\uE787";
    public const string Shield = "\uEA18";
    public const string Rename = "\uE8AC";
    public const string Eye = "\uE7B3";
    public const string Globe = "\uE774";
    public const string Clear = "\uE894";
    public const string Refresh = "\uE72C";
    public const string Link = "\uE71B";
    public const string Upload = "\uE898";
    public const string Checkbox = "\uE739";
    public const string CheckboxOn = "\uE73A";
    public const string Pictures = "\uE91B";
    public const string More = "\uE712";
    public const string Search = "\uE721";
    public const string Copy = "\uE8C8";
    public const string Save = "\uE74E";
    public const string SaveAs = "\uE792";
    public const string Undo = "\uE7A7";
    public const string Redo = "\uE7A6";
    public const string Merge = "\uE8C8";
    public const string Split = "\uE8C6";
    public const string Organize = "\uE8A9";
    public const string Compress = "\uE73F";
    public const string Sign = "\uE70F";
    public const string Numbers = "\uE8FD";
    public const string Stamp = "\uEB42";
    public const string Ocr = "\uE8FE";
    public const string Text = "\uE8E4";
    public const string Reader = "\uE736";
    public const string Tools = "\uE90F";
    public const string Sidebar = "\uE90C";
    public const string Font = "\uE8D2";
    public const string Pen = "\uE76D";
    public const string Insert = "\uE8A5";
    public const string Pdf = "\uEA90";
    public const string Square = "\uE739";
    public const string Recent = "\uE823";
}

/// <summary>Free-tier ceilings.</summary>
public static class Limits
{
    /// <summary>
    /// Counts per operation on the free tier, e.g. a merge of at most 3 files.
    /// </summary>
    public const int FreeMergeFiles = 3;
    public const int FreeImages = 10;
    public const int FreeExportPages = 10;
    /// <summary>
    /// A resolution ceiling rather than a count: at 150 dpi an A4 page, 8.27 in wide, would be
    /// about 1240 px wide.
    /// </summary>
    public const int FreeExportDpi = 150;
    public const int FreeOcrPages = 3;
    /// <summary>
    /// How many signatures may be kept saved at once on the free tier.
    /// </summary>
    public const int FreeSavedSignatures = 1;
}
