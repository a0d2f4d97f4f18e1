namespace Calvefen;

/// <summary>The application: one window showing the AppShell.</summary>
public partial class App : Application
{
    public App() => InitializeComponent();

    protected override Window CreateWindow(IActivationState? activationState) => new(new AppShell());
}

/// <summary>The shell holds the one MainPage; a language switch replaces it to rebuild every text.</summary>
public class AppShell : Shell
{
    public AppShell()
    {
        FlyoutBehavior = FlyoutBehavior.Disabled;
        Items.Add(new ShellContent { ContentTemplate = new DataTemplate(typeof(MainPage)) });
    }
}
