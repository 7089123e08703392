using Velopack;

namespace QPosDesktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Velopack's install and update hooks must run before anything else.
        VelopackApp.Build().Run();
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
