internal static class ApplicationConfiguration {
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Call before any window is created; these settings apply to the whole process and cannot
        // be changed once a form exists.
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
