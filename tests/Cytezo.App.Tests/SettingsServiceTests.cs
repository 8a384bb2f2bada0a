/*
 * Settings written through SettingsService must survive into a fresh instance pointed at the same
 * file, and an update must keep the values it does not touch. Contents that are not valid JSON
 * load as defaults, and a save that cannot be written returns false instead of throwing.
 */
using System.IO;
using Cytezo.App.Services;

namespace Cytezo.App.Tests;

public sealed class SettingsServiceTests
{
    [Fact]
    public void Theme_column_widths_and_window_survive_a_restart_and_a_failed_save_says_so()
    {
        // Each run gets its own temporary folder, and the finally block removes it even when an
        // assertion fails.
        string dir = Directory.CreateTempSubdirectory("cytezo-settings-").FullName;
        try
        {
            // Nothing here creates the Cytezo subfolder, so the first successful Update has to
            // create it itself.
            string file = Path.Combine(dir, "Cytezo", "settings.json");
            Assert.Null(new SettingsService(file).Load().Theme);

            // Every step uses a new SettingsService, so each value checked below must have come
            // from the file on disk.
            Assert.True(new SettingsService(file).Update(s => s.Theme = "dark"));
            Assert.True(new SettingsService(file).Update(s =>
            {
                s.ColumnWidths = [400, 110, 90, 90, 200, 110, 150, 640];
                s.Window = new WindowPlacement { Left = 10, Top = 20, Width = 1200, Height = 800, Maximized = true };
            }));

            var loaded = new SettingsService(file).Load();
            Assert.Equal("dark", loaded.Theme);                 // an update keeps what it didn't touch
            Assert.Equal(400, loaded.ColumnWidths![0]);
            Assert.Equal((10d, 20d, 1200d, 800d, true),
                (loaded.Window!.Left, loaded.Window.Top, loaded.Window.Width, loaded.Window.Height, loaded.Window.Maximized));

            // Corrupting the file on purpose: Load must fall back to defaults, not throw.
            File.WriteAllText(file, "{ not json");
            Assert.Null(new SettingsService(file).Load().Theme);

            // A folder where the file should be: nothing can be written there.
            string blocked = Path.Combine(dir, "blocked.json");
            Directory.CreateDirectory(blocked);
            Assert.False(new SettingsService(blocked).Update(s => s.Theme = "light"));
        }
        finally { Directory.Delete(dir, true); }
    }
}
