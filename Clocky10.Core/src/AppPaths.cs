namespace Clocky10.Core;

/// <summary>Where everything on disk lives.</summary>
public static class AppPaths {

    /// <summary>Support directory, created on first use.</summary>
    public static string SupportDirectory {
        get {
            var directory = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolderOption.Create),
                "Clocky10");

            // This runs on every read. It does nothing if the folder already exists.
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
