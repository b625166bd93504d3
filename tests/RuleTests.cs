/*
 * NUnit tests cover ExitGate's refusal messages and offline paths, the local exit password,
 * version comparison, the installer size check and the tool lookup. TearDown deletes the config
 * file after every test, so an exit password written by one test cannot affect another. Offline
 * makes the server unreachable by rejecting every TLS certificate for the whole process, and
 * always restores the default afterwards.
 */
using System;
using System.IO;
using System.Net;
using NUnit.Framework;

namespace DaldeRia.Tests
{
    // The rules and error paths the jobs rest on, against the same stubs/ server as JobTests.
    public class RuleTests
    {
        [TearDown]
        public void RemoveConfig() { File.Delete(Config.FilePath); }

        [Test]
        public void ExitCheckRefusesWithItsOwnMessage()
        {
            Assert.AreEqual("请填写账号", ExitGate.Check("  ", "admin123"));
            Assert.AreEqual("请填写密码", ExitGate.Check("admin", ""));
            Assert.AreEqual("账号或密码不正确", ExitGate.Check("admin", "wrong"));
            Assert.AreEqual("只有管理员账号可以退出", ExitGate.Check("clerk", "clerk123"));
        }

        [Test]
        public void ExitCheckReportsUnreachableServer()
        {
            Offline(() => Assert.AreEqual("连不上服务器，暂时无法验证管理员密码", ExitGate.Check("admin", "admin123")));
        }

        [Test]
        public void LocalExitPasswordPassesOffline()
        {
            Directory.CreateDirectory(Config.Dir);
            // Only the uncommented line counts: its key is matched after trimming and ignoring
            // case, and the later duplicate is ignored, giving 1234.
            File.WriteAllLines(Config.FilePath, new[] { "# exit_pwd = 0000", "  Exit_Pwd = 1234 ", "exit_pwd=5678" });
            Assert.AreEqual("1234", ExitGate.LocalPwd());
            // With the server refused, any account passes with the local password.
            Offline(() => Assert.AreEqual("", ExitGate.Check("anyone", "1234")));
        }

        [Test]
        public void IsNewerComparesEachPartAsANumber()
        {
            Assert.IsTrue(ClientUpdateService.IsNewer("2026.12.16.10", "2026.12.16.2"));
            Assert.IsFalse(ClientUpdateService.IsNewer("2026.12.16.2", "2026.12.16.10"));
            // The missing fourth part counts as 0, so 1 > 0 makes the longer version newer.
            Assert.IsTrue(ClientUpdateService.IsNewer("2026.12.16.1", "2026.12.16"));
            Assert.IsFalse(ClientUpdateService.IsNewer("2026.12.16", "2026.12.16"));
        }

        [Test]
        public void ApplyRefusesInstallerOfWrongSize()
        {
            CloudUpdateInfo info = ClientUpdateService.Fetch();
            // One byte more than the server sends forces the size mismatch.
            info.Size++;
            string saved = Path.Combine(Path.GetTempPath(), "desk_setup.exe");
            // Deleting first lets the last assert show that Apply threw before saving.
            File.Delete(saved);
            Exception ex = Assert.Throws<Exception>(() => ClientUpdateService.Apply(info, null));
            StringAssert.StartsWith("安装包大小不对", ex.Message);
            Assert.IsFalse(File.Exists(saved));
        }

        [Test]
        public void FindSongExeFindsVersionedName()
        {
            string dir = Path.Combine(Path.GetTempPath(), "song-tool-test");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "");
            File.WriteAllText(Path.Combine(dir, "曲库同步工具7.0.exe"), "");
            try
            {
                Assert.AreEqual(Path.Combine(dir, "曲库同步工具7.0.exe"), WallpaperApp.FindSongExe(dir));
                // A missing folder returns an empty string instead of throwing.
                Assert.AreEqual("", WallpaperApp.FindSongExe(Path.Combine(dir, "missing")));
            }
            finally { Directory.Delete(dir, true); }
        }

        // A refused certificate fails the login post the way an unreachable server does.
        static void Offline(Action check)
        {
            // The callback is global and applies to every HTTPS request in the process; setting it
            // back to null restores default validation.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => false;
            try { check(); }
            finally { ServicePointManager.ServerCertificateValidationCallback = null; }
        }
    }
}
