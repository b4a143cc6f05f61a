namespace DeniedGroundLauncher;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs such as
    /// FolderBrowserDialog.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Applies the project's visual styles, DPI and font settings; it must run before any form
        // is created.
        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm());
    }
}
