/*
 * Drives the whole app through HeadlessApp as a user would, by sending command lines, then checks
 * the visible texts and the files the tools write. xUnit builds a new Jobs for each test, so each
 * test gets its own temporary directory and its own app, built lazily on first use of App. Do runs
 * commands and returns the screen, and Until pumps the dispatcher while a job finishes. Parallel
 * runs are off because the tests change process-wide state: the current directory, an environment
 * variable, and the static ProManager.Store and ShotRig.Page.
 */
using Calvefen.Engine;
using Calvefen.Host;
using Calvefen.Pages;
using Calvefen.Services;
using Calvefen.WinUI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The jobs, run through the headless host as a user would: commands in, screen and files out.</summary>
public class Jobs
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    HeadlessApp? _app;

    public Jobs()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        // File names in commands such as "drop a.pdf" go through Path.GetFullPath in
        // HeadlessApp.Run, and the tests also read results by bare names, so both resolve in this
        // directory.
        Directory.SetCurrentDirectory(_dir);
    }

    /// <summary>
    /// Messages such as "not on screen" go nowhere, so a tap on a missing control passes silently
    /// and only a later assertion notices.
    /// </summary>
    HeadlessApp App => _app ??= new HeadlessApp { Out = TextWriter.Null };

    string Do(params string[] commands)
    {
        foreach (var c in commands) App.Run(c);
        // The lines are joined with newlines, so Assert.Contains checks a substring anywhere on
        // the screen.
        return string.Join("\n", App.Screen());
    }

    /// <summary>
    /// RunUntil returns false when the 90 seconds pass first, and that fails the test.
    /// </summary>
    void Until(Func<bool> done) => Assert.True(App.Dispatcher.RunUntil(done, TimeSpan.FromSeconds(90)));

    /// <summary>A copy of a demo sample (report: 3 pages with "trail", brochure: 6, contract: 2, scan: an image-only page).</summary>
    string Sample(string name, string? copy = null)
    {
        _ = App;
        var path = Path.Combine(_dir, (copy ?? name) + ".pdf");
        File.Copy(DemoData.Sample(name)!, path, true);
        return path;
    }

    static int Pages(string pdf) { using var d = TextIndex.Open(pdf); return d.NumberOfPages; }
    static string Text(string pdf) => TextIndex.ExtractText(pdf, null, "");

    [Fact]
    public void StartNavigateAndOverlays()
    {
        var s = Do("screen");
        Assert.All(new[] { "Tools", "Reader", "Settings", "Get Pro", "Merge", "Recent documents" }, t => Assert.Contains(t, s));
        Assert.Contains("No document open", Do("key Ctrl+Number2"));
        Assert.Contains("Merge", Do("key Ctrl+Number1"));
        Assert.DoesNotContain("Get Pro", Do("size 800 600"));
        Assert.Contains("Calvefen Pro", Do("size 1280 800", "tap Nav_Pro"));
        Assert.DoesNotContain("Calvefen Pro", Do("key Escape"));
    }

    [Fact]
    public void LanguageSwitchRebuildsAndIsKept()
    {
        var s = Do("tap Nav_Settings", "tap 繁體中文");
        Assert.Contains("語言", s);
        Assert.Contains("取得 Pro", s);
        // Dropping the host makes the next Do build a new app in the same directory, and finding
        // 閱讀器 there shows the chosen language was kept.
        _app = null;
        Assert.Contains("閱讀器", Do("screen"));
    }

    string Tool(string kind, string file, params string[] steps)
    {
        // Escape comes first, to leave whatever is on screen. The method returns out.pdf whatever
        // the tool writes; Split, ExtractText and PdfToImages write other names (out_1-2.pdf,
        // out.txt, out_1.png), which their callers name themselves.
        Do(["key Escape", "tap Tool_" + kind, "drop " + file, .. steps, "type OutputName out", "tap Run"]);
        Until(() => App.Screen().Any(l => l.StartsWith("Saved") || l.StartsWith("Compressed")));
        return Path.Combine(_dir, "out.pdf");
    }

    /// <summary>
    /// Every fourth byte is the alpha. The others are i × 7 / w wrapped into a byte, so with w = 8,
    /// byte 9 holds 63 / 8 = 7 and the values climb along the buffer.
    /// </summary>
    static Bitmap32 Image(int w, int h, byte alpha) => new(w, h, Enumerable.Range(0, w * h * 4).Select(i => (byte)(i % 4 == 3 ? alpha : i * 7 / w)).ToArray());

    [Fact]
    public void DropRoutingAndMerge()
    {
        File.WriteAllText("n.txt", "x");
        Assert.Contains("not PDFs", Do("drop n.txt"));
        Sample("report", "a");
        Sample("brochure", "b");
        File.WriteAllBytes("i.png", EnginePlatform.Codec!.EncodePng(Image(8, 8, 255)));
        Assert.Contains("i.png", Do("drop i.png a.pdf"));
        Assert.Contains("Page 1 of 3", Do("key Escape", "drop a.pdf"));
        Assert.Contains("a.pdf · 3 pages", Do($"drop {_dir}"));
        var s = Do("key Ctrl+Number1", "key Escape", "drop a.pdf b.pdf");
        Assert.Contains("b.pdf · 6 pages", s);
        Do("type OutputName out", "tap Run");
        Until(() => File.Exists("out.pdf"));
        // The 3 pages of report plus the 6 of brochure.
        Assert.Equal(9, Pages("out.pdf"));
    }

    [Fact]
    public void ReaderTurnsPagesZoomsAndSearches()
    {
        Sample("report", "a");
        Assert.Contains("Page 1 of 3 · 100%", Do("open a.pdf"));
        // One wheel step took the zoom from 100% to 125%.
        Assert.Contains("Page 2 of 3 · 125%", Do("key Right", "wheel 1"));
        var s = Do("type Search BUDGET");
        Assert.Contains("1 results", s);
        Assert.Contains("Page 3 of 3", Do("tap Hit0"));
        Assert.DoesNotContain("Hit0", Do("type Search"));
        Assert.Contains("a.pdf", Do("key Ctrl+Number1"));
    }

    [Fact]
    public void ProtectedFileAsksAgainAfterAWrongPassword()
    {
        Security.Protect(Sample("report", "a"), "p.pdf", "pw", null, new());
        Assert.Contains("p.pdf is protected", Do("open p.pdf"));
        Assert.Contains("Wrong password for p.pdf", Do("type PromptEntry no", "tap PromptOk"));
        Assert.Contains("Page 1 of 3", Do("type PromptEntry pw", "tap PromptOk"));
    }

    [Fact]
    public void SplitByRangesRefusesABadRange()
    {
        Sample("brochure", "b");
        // 5-9 runs past the brochure's 6 pages, so Run is refused with a prompt to type ranges.
        Assert.Contains("Type page ranges", Do("tap Tool_Split", "drop b.pdf", "tap Page ranges", "type Ranges 5-9", "tap Run"));
        Tool("Split", "b.pdf", "tap Page ranges", "type Ranges 1-2, 5");
        Assert.Equal(2, Pages("out_1-2.pdf"));
        Assert.Contains("guide 5", Text("out_5.pdf"));
        Assert.Equal([(0, 2), (4, 4)], PdfOps.ParseRanges("1-3, 5", 6));
        Assert.All(new[] { "3-1", "7", "x", "" }, r => Assert.Null(PdfOps.ParseRanges(r, 6)));
    }

    [Fact]
    public void OrganizeRotatesDeletesAndMoves()
    {
        // The ids are indexes at the time of each tap. After PageDel1 the order is 1,3,4,5,6, and
        // PageUp2 moves page 4 up to give 1,4,3,5,6, which is why index 1 holds "guide 4".
        var o = Tool("Organize", Sample("brochure", "b"), "tap RotR0", "tap PageDel1", "tap PageUp2");
        using var doc = PdfIn.Import(o);
        Assert.Equal(5, doc.PageCount);
        Assert.Equal(90, doc.Pages[0].Rotate);
        Assert.Contains("guide 4", TextIndex.PageTextOf(TextIndex.Open(o), 1));
    }

    [Fact]
    public void ImagesToPdfCompressAndExport()
    {
        File.WriteAllBytes("w.png", EnginePlatform.Codec!.EncodePng(Image(300, 200, 128)));
        File.WriteAllBytes("t.jpg", EnginePlatform.Codec!.EncodeJpeg(Image(1600, 2000, 255), 100));
        Do("drop w.png t.jpg", "tap Fit image", "type OutputName i", "tap Run");
        Until(() => File.Exists("i.pdf"));
        // The pages take the images' pixel sizes at 0.75 pt a pixel: 300 × 200 px gives 225 × 150
        // pt, and 2000 px gives 1500 pt.
        using (var doc = PdfIn.Import("i.pdf")) Assert.Equal((225, 150, 1500), ((int)doc.Pages[0].Width.Point, (int)doc.Pages[0].Height.Point, (int)doc.Pages[1].Height.Point));
        Assert.Contains("Compressed", Do("key Escape", "tap Tool_Compress", "tap Strong", "drop i.pdf", "type OutputName c", "tap Run", "wait 2"));
        Assert.True(new FileInfo("c.pdf").Length < new FileInfo("i.pdf").Length / 2);
        Tool("PdfToImages", "i.pdf", "type Dpi 48");
        // At 48 dpi, a page 225 pt wide is 225 / 72 × 48 = 150 px.
        Assert.Equal(150, EnginePlatform.Codec!.Decode(File.ReadAllBytes("out_1.png")).Width);
        Assert.True(File.Exists("out_2.png"));
    }

    [Fact]
    public void PageNumbersWatermarkAndStampRules()
    {
        Assert.Contains("2 / 3", TextIndex.PageTextOf(TextIndex.Open(Tool("PageNumbers", Sample("report", "a"))), 1));
        // Moves the numbered file away, so the next tool's out.pdf is a new file.
        File.Move("out.pdf", "n.pdf");
        // Splitting on DRAFT gives one more piece than there are matches, so 3 means one watermark
        // on each page.
        Assert.Equal(3, Text(Tool("Watermark", "a.pdf", "type StampText DRAFT")).Split("DRAFT").Length - 1);
        PdfOps.Stamp("a.pdf", "s.pdf", new TextStampOptions { Template = "Café {page}/{total} {file}", Position = Anchor.TopRight, StartNumber = 5, FileName = "f" });
        using var doc = TextIndex.Open("s.pdf");
        var page = TextIndex.ReadPage(doc, 2);
        // With StartNumber 5, the third page (index 2) is numbered 7 and {total} is 7 too. The
        // query "CAFE 7/7 F" matches the stamped "Café 7/7 f", so search ignores case and accents
        // here.
        var hit = TextIndex.Search([page], "CAFE 7/7 F").Single();
        Assert.InRange(hit.Boxes[0].Y, 26, 34);
        // The top-right anchor puts the text about 30 pt in from the top edge and from the right
        // edge.
        Assert.InRange(hit.Boxes[^1].X + hit.Boxes[^1].Width, page.Width - 32, page.Width - 26);
    }

    [Fact]
    public void ProtectThenUnlockWithThePassword()
    {
        var p = Tool("Protect", Sample("report", "a"), "type OpenPassword pw", "tap Print ✗");
        Assert.True(Security.NeedsPassword(p) && Security.IsEncrypted(p));
        // An empty PasswordBook holds no password for the file, so opening it fails.
        Assert.Throws<PdfPasswordException>(() => TextIndex.Open(p, new PasswordBook()));
        File.Move(p, "p.pdf");
        Do("key Escape", "tap Tool_Unlock", "drop p.pdf", "type PromptEntry pw", "tap PromptOk", "type OutputName out", "tap Run");
        Until(() => File.Exists("out.pdf"));
        Assert.False(Security.NeedsPassword("out.pdf") || Security.IsEncrypted("out.pdf"));
        // A PDF header with no body is reported as unreadable, not as protected.
        File.WriteAllText("bad.pdf", "%PDF-1.4 nothing");
        Assert.Throws<PdfUnreadableException>(() => TextIndex.Open("bad.pdf"));
    }

    [Fact]
    public void OcrMakesAScanSearchable()
    {
        var scan = Sample("scan");
        Assert.True(TextIndex.ReadPage(TextIndex.Open(scan), 0).IsImageOnly);
        var o = Tool("Ocr", scan);
        Assert.Single(TextIndex.Search([TextIndex.ReadPage(TextIndex.Open(o), 0)], "monday"));
    }

    [Fact]
    public void ExtractTextAndProperties()
    {
        Tool("ExtractText", Sample("report", "a"));
        Assert.Contains("coastal trail", File.ReadAllText("out.txt"));
        File.Delete("out.txt");
        Assert.Contains("3 pages · 595 × 842 pt", Do("key Escape", "tap Tool_Properties", "drop a.pdf"));
        Assert.Equal("Plan", PdfOps.ReadInfo(Tool("Properties", "a.pdf", "type TITLE Plan")).Info[0]);
    }

    [Fact]
    public void SignPlacesInkTextAndDate()
    {
        var c = Sample("contract", "c");
        Do("tap Tool_Sign", "drop c.pdf", "drag SignPage 300,120", "drag SignPad 10,10 60,90 120,20 200,80", "tap PadUse",
            "tap Text", "type MarkText Approved", "drag SignPage 300,300", "tap Date", "drag SignPage 100,400", "type OutputName out", "tap Run");
        Until(() => File.Exists("out.pdf"));
        var words = TextIndex.ReadPage(TextIndex.Open("out.pdf"), 0).Words;
        var box = words.Single(w => w.Text == "Approved").Box;
        Assert.InRange(box.Y + box.Height / 2, 290, 305);
        Assert.Contains(words, w => w.Text == DateTime.Today.ToShortDateString());
        Assert.Equal((297.5, 842.0), SignView.ToPage(new(300, 0), 595, 842));
        // Renders page 0 at 600 px wide and sums the bytes of the 40 rows from row 100 down. A
        // smaller sum means darker pixels, so the signature added ink there.
        long Ink(string f) => EnginePlatform.Renderer!.RenderAsync(f, null, 0, 600, default).Result.Pixels.Skip(600 * 4 * 100).Take(600 * 4 * 40).Sum(b => (long)b);
        // The message is built before Assert.True runs, so Ink renders twice more even when the
        // check passes.
        Assert.True(Ink("out.pdf") < Ink(c), $"{Ink("out.pdf")} {Ink(c)} {string.Join(",", words.Select(w => w.Text))}");
    }

    [Fact]
    public void FreeTierOpensProUntilOwned()
    {
        for (int i = 0; i < 4; i++) Sample("contract", "c" + i);
        // Four files are one more than the free tier's limit of three.
        var s = Do("drop c0.pdf c1.pdf c2.pdf c3.pdf", "tap Run");
        Assert.Contains("merges up to 3 files", s);
        Assert.Contains("was not bought", Do("tap PRO_YEAR"));
        Assert.False(ProManager.IsPro);
        ProManager.Store = new WinStoreService { Owned = true };
        try
        {
            ProManager.RefreshAtLaunchAsync().Wait();
            Assert.Contains("Pro active", Do("key Escape", "type OutputName m", "tap Run"));
            Until(() => File.Exists("m.pdf"));
            Assert.Equal(8, Pages("m.pdf"));
        }
        finally
        {
            // ProManager is static, so this restores a store without Pro for the tests that
            // follow.
            ProManager.Store = new WinStoreService();
            ProManager.RefreshAtLaunchAsync().Wait();
        }
    }

    [Fact]
    public void ScreenshotStart()
    {
        // Set before App is first used; Until builds the app. _app = null then makes the next
        // Screen build a fresh app for the merge page.
        ShotRig.Page = "search";
        try
        {
            Until(() => App.Screen().Contains("5 results"));
            _app = null;
            ShotRig.Page = "merge";
            Until(() => App.Screen().Contains("contract.pdf · 2 pages"));
        }
        finally { ShotRig.Page = ""; }
    }

    [Fact]
    public void RendererAndCodec()
    {
        _ = App;
        var a = Sample("report", "a");
        Security.Protect(a, "p.pdf", "pw", null, new());
        var r = EnginePlatform.Renderer!;
        Assert.Equal(3, r.CountPagesAsync("p.pdf", "pw", default).Result);
        Assert.Equal(595, r.PageSizesAsync("p.pdf", "pw", default).Result[0].Item1, 0.5);
        Assert.Equal(200, r.RenderAsync("p.pdf", "pw", 1, 200, default).Result.Width);
        // GetResult rethrows the exception itself rather than an AggregateException.
        Assert.ThrowsAny<PdfPasswordException>(() => r.CountPagesAsync("p.pdf", "no", default).GetAwaiter().GetResult());
        var img = Image(5, 3, 100);
        // PNG keeps the unpremultiplied bytes, so pixels with alpha 100 come back unchanged.
        Assert.Equal(img.Pixels, EnginePlatform.Codec!.Decode(EnginePlatform.Codec!.EncodePng(img)).Pixels);
    }
}
