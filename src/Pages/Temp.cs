using Calvefen.Services;
namespace Calvefen.Pages;
public sealed record ProRequest(string? Reason = null, Action? Resume = null);
public sealed record FileEntry(string Path, int Pages) { public string BaseName => System.IO.Path.GetFileNameWithoutExtension(Path); }
public sealed record ToolInfo(ToolKind Kind);
public sealed class ToolsView : Grid { public ToolsView(IHost h, SignaturePad p) {} public void BuildRecent(){} public void ShowTool(ToolKind k, IReadOnlyList<string>? f){} public ToolPageX? CurrentTool => null; public View? CurrentSub => null; public bool HandleKey(HotkeyEventArgs e) => false; }
public sealed class ToolPageX { public Task AddAsync(IReadOnlyList<string> p) => Task.CompletedTask; }
public sealed class ReaderView : Grid { public ReaderView(IHost h) {} public Task OpenAsync(string p, int page) => Task.CompletedTask; public void CtrlWheel(double d){} public bool HandleKey(HotkeyEventArgs e) => false; public void ShotSearch(string q){} }
public sealed class ProSheet : Overlay { public void Open(ProRequest r) => Show(Ui.Text("Pro", 14, Theme.Text)); }
public sealed class SignaturePad : Overlay { public SignaturePad(IHost h) {} }
public sealed class SignView : Grid { public void ShotDemo(){} }
