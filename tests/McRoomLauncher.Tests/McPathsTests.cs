/*
 * Checks that McPaths.Create takes the game folder from the mcdir line of the settings file, even
 * when quoted, resolving it under Settings.DataDir, and that it falls back to .minecraft there
 * when the line is absent.
 */
using System.IO;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class McPathsTests
    {
        [Fact]
        public void CreateTakesTheGameFolderFromTheMcdirSettingEvenWhenQuoted()
        {
            // Settings.DataDir and SettingsPath are static, so they are saved here and restored in
            // finally to keep other tests unaffected.
            string dataDir = Settings.DataDir;
            string settingsPath = Settings.SettingsPath;
            using (TempDir d = new TempDir())
            {
                try
                {
                    Settings.DataDir = d.Path;
                    Settings.SettingsPath = d.File("settings.txt");
                    File.WriteAllText(Settings.SettingsPath, "qq=1\r\nmcdir=\"games dir\"\r\n");
                    McPaths p = McPaths.Create();
                    Assert.Equal(Path.Combine(d.Path, "games dir"), p.GameDir);
                    Assert.Equal(Path.Combine(d.Path, "launcher"), p.LauncherDir);

                    File.WriteAllText(Settings.SettingsPath, "qq=1\r\n");
                    Assert.Equal(Path.Combine(d.Path, ".minecraft"), McPaths.Create().GameDir);
                }
                finally
                {
                    Settings.DataDir = dataDir;
                    Settings.SettingsPath = settingsPath;
                }
            }
        }
    }
}
