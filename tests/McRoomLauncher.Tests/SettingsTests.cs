/*
 * Checks that Settings saves a file of key=value lines in which the token and password are
 * protected blobs rather than plain text. It also checks that keys written by UpdateKey survive a
 * later Save from an instance loaded earlier, and that a file UpdateKey cannot read is left
 * untouched. Finally it checks that Load clears anything that fails to decrypt. Each test first
 * points the static Settings.SettingsPath at a file in its own TempDir, so only that temporary
 * file is read or written.
 */
using System.IO;
using System.Text;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SaveAndLoadKeepTheSessionWithTokenAndPasswordProtected()
        {
            using (TempDir d = new TempDir())
            {
                Settings.SettingsPath = d.File("启动器设置.txt");
                Settings s = new Settings();
                s.Qq = "12345";
                // SetSession takes the token and a lifetime in seconds; TokenFresh after Load
                // shows the expiry was saved with it.
                s.SetSession("tok-secret-1", 3600);
                s.SetAutoPassword("pw-secret-2");
                s.PanelOverride = "http://127.0.0.1:8080";
                s.McMemoryMb = 4096;
                s.Save();

                // Neither secret may appear in the raw file, while plain fields such as panel= are
                // written as given.
                string text = File.ReadAllText(Settings.SettingsPath, Encoding.UTF8);
                Assert.DoesNotContain("tok-secret-1", text);
                Assert.DoesNotContain("pw-secret-2", text);
                Assert.Contains("panel=http://127.0.0.1:8080", text);

                Settings back = Settings.Load();
                Assert.Equal("12345", back.Qq);
                Assert.Equal("tok-secret-1", back.Token);
                Assert.True(back.TokenFresh());
                Assert.Equal("pw-secret-2", back.Password);
                Assert.True(back.HasAutoPassword());
                Assert.Equal(4096, back.McMemoryMb);
                Assert.False(back.TokenDecryptFailed);
            }
        }

        [Fact]
        public void SaveKeepsTheUpdateSourceThatUpdateKeyWrote()
        {
            using (TempDir d = new TempDir())
            {
                Settings.SettingsPath = d.File("启动器设置.txt");
                // s is loaded before UpdateKey runs, yet after s.Save the file must still hold
                // both update keys it never saw.
                Settings s = Settings.Load();
                Settings.UpdateKey("updatesource", "server");
                Settings.UpdateKey("updatesourcever", "3.8.4");
                Settings.Load().Save();
                s.Save();
                Assert.Equal("server", Settings.ReadKey("updatesource"));
                Assert.Equal("3.8.4", Settings.ReadKey("updatesourcever"));

                // A file that can't be read right now (another handle shares only writing) stays whole.
                string before = File.ReadAllText(Settings.SettingsPath);
                // FileShare.Write admits another writer but no reader, so UpdateKey cannot read
                // the file; the file must stay byte-for-byte as before.
                using (new FileStream(Settings.SettingsPath, FileMode.Open, FileAccess.Read, FileShare.Write))
                    Settings.UpdateKey("updatesource", "github");
                Assert.Equal(before, File.ReadAllText(Settings.SettingsPath));
            }
        }

        [Fact]
        public void LoadOfBlobsThatDoNotDecryptLogsOutAndTurnsAutoLoginOff()
        {
            using (TempDir d = new TempDir())
            {
                Settings.SettingsPath = d.File("启动器设置.txt");
                // A token encrypted as a password does not open as a token, and garbage opens as nothing.
                string pwBlob = Creds.ProtectPassword("abc");
                Assert.NotEqual("", pwBlob);
                // autopassword holds text that is not Base64, and autologin=true must be switched
                // off once it fails.
                File.WriteAllText(Settings.SettingsPath, "qq=1\r\ntoken=" + pwBlob + "\r\ntokenexp=2099-01-01T00:00:00Z\r\nautologin=true\r\nautopassword=not-base64!\r\n");

                Settings s = Settings.Load();
                Assert.True(s.TokenDecryptFailed);
                Assert.Equal("", s.Token);
                // TokenExp is cleared too, so the far-future expiry left alone does not count as a
                // session.
                Assert.Equal("", s.TokenExp);
                Assert.True(s.PasswordDecryptFailed);
                Assert.False(s.AutoLogin);
            }
        }
    }
}
