/*
 * Defines the shared shape of tool option panels, along with records for a run's result and its
 * output folder and file name. Each subclass supplies its option view and its RunAsync work. It
 * can also override how it reacts to input-file changes, the Pro licence check, validation and the
 * suggested output name. It raises Changed through NotifyChanged when its state moves.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace Calvefen.Pages;

// 工具執行結果。
public sealed record ToolResult(IReadOnlyList<string> Files, string Message, bool Success = true)
{
    /// <summary>
    /// Failures carry an empty file list rather than null, so callers can read Files without a null
    /// check.
    /// </summary>
    public static ToolResult Fail(string message) => new(Array.Empty<string>(), message, false);
}

// 工具輸出去向：一個資料夾 + 檔名。
public sealed record OutputPlan(string Folder, string FileName);

// 工具選項面板基底。各工具繼承、只實作本質：會長成什麼樣子（UI）+ 怎麼做（RunAsync）。
public abstract class ToolPanel
{
    protected ToolPanel(IHost host, ToolInfo info)
    {
        Host = host;
        Info = info;
    }

    protected IHost Host { get; }
    public ToolInfo Info { get; }

    // 面板狀態變動時的通知。
    public Action? Changed { get; set; }
    /// <summary>
    /// With no handler assigned, the null-conditional call skips notification silently. Setting
    /// Changed replaces earlier handlers unless they are combined with +=.
    /// </summary>
    protected void NotifyChanged() => Changed?.Invoke();

    // 輸入檔清單變動時呼叫（預設忽略）。
    public virtual void FilesChanged(IReadOnlyList<FileEntry> files) { }

    // 選項區內容（工具自訂 UI）。
    public abstract View BuildOptions();

    // Pro 授權檢查（統一入口）；null 表示可放行。runWith 為延後執行用。
    public virtual ProRequest? CheckPro(IReadOnlyList<FileEntry> files,
                                        Action<IReadOnlyList<FileEntry>> runWith) => null;

    // 點「執行」是否可啟動；回傳 null = 可，否則回傳提示訊息。
    public virtual string? Validate(IReadOnlyList<FileEntry> files) =>
        files.Count == 0 ? L.T("ADD_FILES_FIRST") : null;

    // 建議輸出檔名（預設取第一個輸入檔的主檔名）。
    public virtual string? SuggestName(IReadOnlyList<FileEntry> files) =>
        files.Count > 0 ? files[0].BaseName : null;

    // 執行；回報進度。
    public abstract Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files,
                                              OutputPlan output,
                                              IProgress<double> progress,
                                              CancellationToken ct);
}
