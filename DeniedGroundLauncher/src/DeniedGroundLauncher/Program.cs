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
        // Applies the project's visual styles and text rendering settings; it must run before any form
        // is created.
        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm());
    }
}
