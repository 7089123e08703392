/// <summary>
/// Applies Windows Forms visual styles and GDI text rendering, which must happen before any window
/// is created.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
