namespace Calvefen.Services;
public static class DemoData { public static void Reset(){} public static string? Sample(string n) => null; }
