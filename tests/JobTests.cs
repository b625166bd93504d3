/*
 * End-to-end NUnit tests drive SoftwareForm, ClientUpdateService, ExitGate and ThinBar against the
 * server the manifest address reaches. The call record collects the path and arguments of each
 * program the client starts. Open builds and shows a form wired to the real Apply, and Find
 * searches its control tree by text. WaitFor and WaitForRecord poll through Until, which pumps
 * Windows messages so the shown form keeps running between checks. Every wait fails the test after
 * 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace DaldeRia.Tests
{
    // One test a job, against the stubs/ server and stand-ins that the README's test command starts.
    public class JobTests
    {
        internal const string Record = "/tmp/stub-calls.log";
        /// <summary>
        /// This must equal the version the server's manifest holds, since the update test compares
        /// it with Fetch and with the form's label.
        /// </summary>
        internal const string ManifestVersion = "2026.12.23.1";

        /// <summary>
        /// Clearing the record before each test stops launches from an earlier test from satisfying
        /// WaitForRecord; deleting a missing file does nothing.
        /// </summary>
        [SetUp]
        public void ClearRecord() { File.Delete(Record); }

        [Test]
        public void ExitVerificationPassesForAdmin()
        {
            Assert.AreEqual("", ExitGate.Check("admin", "admin123"));
        }

        [Test]
        public void CheckUpdateShowsNewerVersion()
        {
            Assert.AreEqual(ManifestVersion, ClientUpdateService.Fetch().Version);
            using (SoftwareForm f = Open())
                WaitFor(f, "可更新到 v" + ManifestVersion);
        }

        [Test]
        public void ApplyDownloadsWithProgressAndStartsInstaller()
        {
            CloudUpdateInfo info = ClientUpdateService.Fetch();
            long done = 0, total = 0;
            // The callback keeps only its latest arguments, so afterwards they hold the final byte
            // count and the Content-Length.
            ClientUpdateService.Apply(info, (d, t) => { done = d; total = t; });
            // Both match only if the server sends Content-Length and the whole body arrives.
            Assert.AreEqual(info.Size, done);
            Assert.AreEqual(info.Size, total);
            // Process.Start returns at once, so the launch appears in the record some time later.
            WaitForRecord("desk_setup.exe");
        }

        [Test]
        public void SongToolDownloadsShowsVersionAndOpens()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "东西曲库同步工具");
            // Removing the folder first means the File.Exists check below proves that this run
            // wrote the tool.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            using (SoftwareForm f = Open())
            {
                ((Button)Find(f, "下载安装")).PerformClick();
                WaitFor(f, "打开");
                // Find needs an exact Text match, so a control must show the version alone.
                Assert.AreEqual("6.1", Find(f, "6.1").Text);
                Assert.IsTrue(File.Exists(Path.Combine(dir, "曲库同步工具6.1.exe")));
                ((Button)Find(f, "打开")).PerformClick();
                WaitForRecord("曲库同步工具6.1.exe");
            }
        }

        [Test]
        public void ManualDownloadOpensInstallerUrl()
        {
            using (SoftwareForm f = Open())
                ((Button)Find(f, "手动下载")).PerformClick();
            // This waits after the form is disposed, because the started program writes the
            // record, not the form.
            WaitForRecord("https://downloads.example/photos/desk_setup.exe");
        }

        [Test]
        public void ProgramFolderAndRunLogOpen()
        {
            Config.Log("test");
            using (SoftwareForm f = Open())
            {
                ((Button)Find(f, "程序目录")).PerformClick();
                WaitForRecord("explorer.exe " + Application.StartupPath);
                ((Button)Find(f, "运行日志")).PerformClick();
                WaitForRecord("notepad.exe " + Path.Combine(Config.Dir, "client.log"));
            }
        }

        [Test]
        public void ThinBarClampsAndDrawsFill()
        {
            using (ThinBar bar = new ThinBar { Size = new Size(102, 8) })
            using (Bitmap bmp = new Bitmap(102, 8))
            {
                // Out-of-range values clamp into 0..100, as the two asserts show.
                bar.Value = 150;
                Assert.AreEqual(100, bar.Value);
                bar.Value = -5;
                Assert.AreEqual(0, bar.Value);
                bar.Value = 50;
                bar.DrawToBitmap(bmp, new Rectangle(0, 0, 102, 8));
                // At Value 50 on a 102-pixel bar, x=50 must be fill and x=51 track, which pins
                // where the fill edge falls.
                Assert.AreEqual(Color.FromArgb(245, 165, 36).ToArgb(), bmp.GetPixel(50, 4).ToArgb());
                Assert.AreEqual(Color.FromArgb(42, 42, 42).ToArgb(), bmp.GetPixel(51, 4).ToArgb());
            }
        }

        internal static SoftwareForm Open()
        {
            // The real Apply is passed in, so an update from this form downloads and starts the
            // installer for real.
            SoftwareForm f = new SoftwareForm(ClientUpdateService.Apply);
            f.Show();
            return f;
        }

        /// <summary>
        /// Depth-first in Controls order; the first exact Text match wins, and null means none.
        /// </summary>
        internal static Control Find(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c.Text == text) return c;
                Control inner = Find(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        internal static void WaitFor(Control root, string text)
        {
            Until(() => Find(root, text) != null, text);
        }

        static void WaitForRecord(string line)
        {
            Until(() => File.Exists(Record) && File.ReadAllText(Record).Contains(line), line);
        }

        static void Until(Func<bool> done, string what)
        {
            // The limit runs from the first check, so a condition already true returns at once.
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.That(DateTime.Now < end, "timed out waiting for " + what);
                // Pumping messages here lets the shown form handle its queued events while the
                // test thread waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
