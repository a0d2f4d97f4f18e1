using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Calvefen.Engine;
using Calvefen.Services;
using Calvefen.WinUI;

namespace Calvefen;

// App wiring: create the MAUI app, then install the Windows platform bridge and the engine's platform services.
public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder(true);
		builder.UseMauiApp<App>();
		// The bridge is assigned before ConfigureHandlers and before Build, so handlers and the
		// app see it from the first page.
		PlatformBridge.Current = new WindowsPlatformBridge();
		WindowsPlatformBridge.ConfigureHandlers();
		// Engine services are set before Build so no page can reach the engine without a renderer,
		// codec, rasterizer or OCR.
		EnginePlatform.Renderer = new WinPdfRenderer();
		EnginePlatform.Codec = new WinImageCodec();
		EnginePlatform.Text = new WinTextRasterizer();
		EnginePlatform.Ocr = new WinOcrEngine();
		FontLibrary.Install();
		PdfOps.Creator = "PDF Editor & Reader";
		return builder.Build();
	}
}
