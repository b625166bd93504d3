/*
 * Builds a borderless window that shows the running desktop tool's version, asks the update
 * service for a newer one, and lets the user start that update or fetch the song-library sync
 * tool. The constructor places every control at fixed coordinates for a 660x352 layout. It then
 * moves them all into one panel, scales that panel once for the screen DPI, and runs a silent
 * check when the window is first shown. Network work in Check, StartUpdate and GetSongTool runs on
 * thread-pool threads and returns to the UI thread through BeginInvoke, where OnChecked,
 * ShowProgress and OnApplied update the labels. The flags checking, busy and songBusy stop each
 * background job from being started twice, and found holds the update that StartUpdate will apply.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DaldeRia
{
    /// <summary>
    /// 软件管理窗口。
    /// 看当前版本 / 有没有新版本，可以手动更新。
    /// </summary>
    internal class SoftwareForm : Form
    {
        /// <summary>
        /// Shared palette: Ink is normal text, Dim is secondary text, Warn is the accent for an
        /// available or running update, and Bad marks failures.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(236, 236, 236);
        private static readonly Color Dim = Color.FromArgb(150, 150, 150);
        private static readonly Color Warn = Color.FromArgb(245, 165, 36);
        private static readonly Color Bad = Color.FromArgb(224, 106, 90);
        /// <summary>
        /// Performs the whole update for one CloudUpdateInfo and reports (bytes done, total bytes)
        /// through its second argument. StartUpdate calls it on a thread-pool thread, not the UI
        /// thread.
        /// </summary>
        private readonly Action<CloudUpdateInfo, Action<long, long>> apply; // 执行更新，回调下载进度
        private readonly Label lbSelfVer;
        private readonly Label lbSelfState;
        private readonly Label lbSongVer;
        private readonly Label lbSongState;
        private readonly Label lbStatus;
        private readonly TextBox noteBox;
        private readonly Button btnCheck;
        private readonly Button btnNow;
        private readonly Button btnFolder;
        private readonly Button btnLog;
        private readonly Button btnSong;
        private readonly Button btnManual;
        private readonly ThinBar bar;
        /// <summary>
        /// Only OnChecked sets this, to the newer release, and it clears it when the server version
        /// is not newer. StartUpdate does nothing while it is null.
        /// </summary>
        private CloudUpdateInfo found;
        /// <summary>
        /// Stays true from Check until OnChecked runs, or until the catch in Check clears it, so
        /// repeated clicks cannot queue overlapping fetches.
        /// </summary>
        private bool checking;

        /// <summary>
        /// Set by StartUpdate. OnApplied clears it only on failure, so after a successful apply the
        /// update cannot be started again from this window.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Throttle state for ReportProgress: the last percent posted and the TickCount at that
        /// post. StartUpdate resets both before each download.
        /// </summary>
        private int lastPct = -1;
        private int lastTick;
        /// <summary>
        /// Start time and target version of the current download, read by ShowProgress for the
        /// speed figure and the status text.
        /// </summary>
        private DateTime dlStart = DateTime.Now;
        private string dlVer = "";
        /// <summary>
        /// Full path of the sync tool, or empty when none was found. The song button's handler
        /// branches on its length.
        /// </summary>
        private string songExe = "";
        private bool songBusy;

        /// <summary>
        /// Win32 calls that DragForm uses to hand a mouse press on the custom title bar over to
        /// Windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        public SoftwareForm(Action<CloudUpdateInfo, Action<long, long>> applyUpdate)
        {
            apply = applyUpdate;
            Text = "软件管理"; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            // AutoScaleMode is off because scaling is done by hand at the end of the constructor,
            // from the real DPI.
            ClientSize = new Size(660, 352); AutoScaleMode = AutoScaleMode.None; BackColor = Color.FromArgb(22, 22, 22); ForeColor = Ink;
            Font = new Font("Microsoft YaHei UI", 9.5f);

            Panel head = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Color.FromArgb(16, 16, 16) };
            head.Cursor = Cursors.SizeAll; // 点标题栏拖动窗口
            Label headTitle = new Label { Text = "软件管理", ForeColor = Color.FromArgb(234, 234, 234), Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold) };
            // The title text is measured so the version label can sit 10 px after it, whatever
            // width the font renders.
            int titleWidth = TextRenderer.MeasureText(headTitle.Text, headTitle.Font).Width; headTitle.SetBounds(14, 6, titleWidth + 6, 20); headTitle.BackColor = Color.Transparent;
            headTitle.Cursor = Cursors.SizeAll; head.Controls.Add(headTitle);
            Label headVersion = new Label { Text = "v2026.12.16.2", ForeColor = Dim, Font = new Font("Microsoft YaHei UI", 8.5f), BackColor = Color.Transparent }; headVersion.SetBounds(14 + titleWidth + 10, 11, 200, 18); headVersion.Cursor = Cursors.SizeAll; head.Controls.Add(headVersion);
            // 右上角关闭。
            Label headClose = new Label { Text = "×", ForeColor = Color.FromArgb(208, 208, 208), Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Size = new Size(32, 27), Anchor = AnchorStyles.Top | AnchorStyles.Right, Cursor = Cursors.Hand };
            headClose.SetBounds(560, 2, 32, 27);
            headClose.Click += delegate { Close(); };
            headClose.MouseEnter += delegate { headClose.ForeColor = Color.White; headClose.BackColor = Color.FromArgb(192, 48, 48); };
            headClose.MouseLeave += delegate { headClose.ForeColor = Color.FromArgb(200, 200, 200); headClose.BackColor = Color.Transparent; };
            head.Controls.Add(headClose);
            // 无边框窗口自己拖。
            head.MouseDown += DragForm; headTitle.MouseDown += DragForm;
            Controls.Add(head);

            // The header x positions 28, 350 and 440 line up with the name, version and state
            // cells of the two rows below.
            Controls.Add(Head("组件", 28, 54, 300));
            Controls.Add(Head("版本", 350, 54, 80));
            Controls.Add(Head("状态", 440, 54, 190));

            // 组件表：壁纸窗口 + 曲库同步工具。更新按钮放在说明区右侧，不挤这张表。
            Label selfName = new Label { Text = "桌面管理工具", ForeColor = Ink, Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold), Size = new Size(240, 20) };
            selfName.SetBounds(28, 78, 240, 20); Controls.Add(selfName);
            lbSelfVer = Cell("2026.12.16.2", 350, 78, 90, Ink); Controls.Add(lbSelfVer);
            lbSelfState = Cell("正在检查…", 440, 78, 190, Dim); Controls.Add(lbSelfState);

            Label songName = new Label { Text = "曲库同步工具", ForeColor = Ink, Size = new Size(240, 20) };
            songName.SetBounds(28, 112, 240, 20); Controls.Add(songName);
            lbSongVer = Cell("", 350, 112, 90, Ink); Controls.Add(lbSongVer);
            lbSongState = Cell("", 440, 112, 100, Dim); Controls.Add(lbSongState);
            // 曲库工具没装就会下载它。
            songExe = FindSongTool();
            if (songExe.Length > 0)
            {
                // VerOf prefers the file's version metadata and falls back to digits in the file
                // name.
                lbSongVer.Text = VerOf(songExe);
                lbSongState.Text = "已安装";
            }
            else
            {
                lbSongVer.Text = "—";
                lbSongState.Text = "未安装";
                lbSongState.ForeColor = Bad;
            }

            Panel line = new Panel { BackColor = Color.FromArgb(42, 42, 42), Size = new Size(604, 1) };
            line.SetBounds(28, 144, 604, 1); Controls.Add(line);
            Controls.Add(Head("更新说明", 28, 158, 200));

            noteBox = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.None, WordWrap = true,
                Size = new Size(604, 64),
                BackColor = Color.FromArgb(18, 18, 18), ForeColor = Color.FromArgb(220, 220, 220),
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei UI", 9.5f), Text = "正在读取版本信息…"
            };
            noteBox.SetBounds(28, 182, 604, 64); Controls.Add(noteBox);

            // The bar stays hidden until StartUpdate. lbStatus below it carries every status and
            // error message.
            bar = new ThinBar { Visible = false, Size = new Size(604, 8) };
            bar.SetBounds(28, 254, 604, 8); Controls.Add(bar);
            lbStatus = new Label { ForeColor = Dim, Size = new Size(604, 20) };
            lbStatus.SetBounds(28, 272, 604, 20); lbStatus.Text = ""; Controls.Add(lbStatus);

            // 所有按钮都手摆一排。
            btnCheck = Btn("检查更新", 28, 306, 110, false);
            btnCheck.Click += delegate { Check(true); }; Controls.Add(btnCheck);
            btnNow = Btn("立即更新", 148, 306, 110, true);
            // The button starts disabled and grey; only OnChecked enables it, once a newer version
            // is found.
            SetUpdateBtn(false); // 没检查到更新前不能按
            btnNow.Click += delegate { StartUpdate(); }; Controls.Add(btnNow);
            btnFolder = Btn("程序目录", 382, 306, 96, false);
            // The path is quoted so a startup folder with spaces stays one argument. Any launch
            // error is ignored.
            btnFolder.Click += delegate { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Application.StartupPath + "\""); } catch { } };
            Controls.Add(btnFolder);
            btnLog = Btn("运行日志", 486, 306, 96, false);
            btnLog.Click += delegate
            {
                try
                {
                    // The log is looked up in the Config directory, not the program folder. When
                    // the file does not exist yet, the user gets an information box instead.
                    string lg = System.IO.Path.Combine(Config.Dir, "client.log");
                    if (System.IO.File.Exists(lg)) System.Diagnostics.Process.Start("notepad.exe", "\"" + lg + "\"");
                    else MessageBox.Show("还没有运行日志（程序没出过错）。", "软件管理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch { }
            };
            Controls.Add(btnLog);
            // The caption depends on whether the tool was found. This button sits at the end of
            // the second table row (y 107), not in the bottom button row.
            btnSong = Btn(songExe.Length > 0 ? "打开" : "下载安装", 546, 107, 86, false);
            btnSong.Height = 25; btnSong.Font = new Font("Microsoft YaHei UI", 9f);
            btnSong.Click += delegate
            {
                if (songExe.Length == 0) { GetSongTool(); return; }
                // The working directory is set to the exe's own folder, so relative paths inside
                // the tool resolve there.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(songExe) { WorkingDirectory = System.IO.Path.GetDirectoryName(songExe) }); }
                catch (System.Exception ex) { MessageBox.Show("打不开：" + ex.Message, "软件管理", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            Controls.Add(btnSong);
            btnManual = Btn("手动下载", 268, 306, 104, false);
            btnManual.Click += delegate { OpenManual(); };
            Controls.Add(btnManual); // 始终留一个最稳的兜底：直接下完整新版安装器

            // 整体按系统 DPI 放大（125%/150%）。
            Panel root = new Panel { BackColor = BackColor, Bounds = new Rectangle(0, 0, 660, 352) };
            // Controls are copied to an array first, because adding a control to another parent
            // removes it from this form's collection and would shift the indexes during the loop.
            Control[] ch = new Control[Controls.Count];
            for (int i = 0; i < ch.Length; i++) ch[i] = Controls[i];
            Controls.Clear();
            for (int i = 0; i < ch.Length; i++) root.Controls.Add(ch[i]);
            Controls.Add(root);
            // sc never drops below 1 and stays 1 if Graphics cannot be created. At 120 DPI it
            // becomes 1.25; values up to 1.05 skip scaling entirely.
            float sc = 1f; try { using (Graphics g = CreateGraphics()) sc = Math.Max(1f, g.DpiX / 96f); } catch { }
            if (sc > 1.05f) root.Scale(new SizeF(sc, sc));
            // This is set even when sc is 1, which gives exactly 660x352.
            ClientSize = new Size((int)Math.Round(660 * sc), (int)Math.Round(352 * sc));

            // The window is centred on Shown, once its final size is known, on the monitor under
            // the mouse cursor. The check then runs with manual false, so no message box appears.
            Shown += delegate
            {
                try
                {
                    Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                    Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
                }
                catch { }
                Check(false);
            };
        }

        /// <summary>
        /// Head makes a dim 18 px caption label. Cell below makes a 20 px value label in the
        /// caller's colour.
        /// </summary>
        private Label Head(string text, int x, int y, int w)
        {
            Label l = new Label { Text = text, ForeColor = Dim, Font = new Font("Microsoft YaHei UI", 8.5f), Size = new Size(w, 18) };
            l.SetBounds(x, y, w, 18);
            return l;
        }
        private Label Cell(string text, int x, int y, int w, Color c)
        {
            Label l = new Label { Text = text, ForeColor = c, Size = new Size(w, 20) };
            l.SetBounds(x, y, w, 20);
            return l;
        }
        /// <summary>
        /// Accent buttons get the Warn background, white bold text and no border. The others are
        /// dark with a 1 px grey border.
        /// </summary>
        private Button Btn(string text, int x, int y, int w, bool accent)
        {
            Button b = new Button
            {
                Text = text, Size = new Size(w, 30), FlatStyle = FlatStyle.Flat,
                BackColor = accent ? Warn : Color.FromArgb(28, 28, 28),
                ForeColor = accent ? Color.White : Ink,
                Font = new Font("Microsoft YaHei UI", 9.5f, accent ? FontStyle.Bold : FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = accent ? 0 : 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(58, 58, 58);
            b.SetBounds(x, y, w, 30);
            return b;
        }
        /// <summary>
        /// The button's colours change together with its enabled state, so a disabled button also
        /// looks grey instead of keeping the accent.
        /// </summary>
        private void SetUpdateBtn(bool on)
        {
            btnNow.Enabled = on;
            btnNow.BackColor = on ? Warn : Color.FromArgb(38, 38, 38);
            btnNow.ForeColor = on ? Color.White : Color.FromArgb(110, 110, 110);
        }

        /// <summary>立即更新：后台执行更新并显示下载进度，结果回到界面线程显示。</summary>
        private void StartUpdate()
        {
            // Returns while an update is running, when no newer version has been found, or when no
            // apply callback was given.
            if (busy || found == null || apply == null) return;
            // found is copied to a local, so the worker applies the release chosen at click time.
            CloudUpdateInfo info = found;
            busy = true; dlVer = info.Version; dlStart = DateTime.Now; lastPct = -1; lastTick = 0;
            bar.Value = 0; bar.Visible = true;
            SetUpdateBtn(false); btnNow.Text = "正在更新…";
            // Checking is blocked during the update, and OnChecked would also ignore results while
            // busy.
            btnCheck.Enabled = false;
            lbStatus.ForeColor = Warn;
            // The size appears only when the server gave a positive value: 5,242,880 bytes shows
            // （5.0 MB）.
            string sizeS = info.Size > 0 ? "（" + Mb(info.Size) + "）" : "";
            lbStatus.Text = "正在连接服务器 v" + info.Version + sizeS + "…";
            Config.Log("开始更新到 v" + info.Version + "，地址=" + info.Url + "，大小=" + info.Size + "，程序目录=" + Application.StartupPath);
            Action<long, long> prog = ReportProgress;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string err = ""; bool ok = false;
                // ok is true only when apply returns normally. Any exception becomes the err text.
                try { apply(info, prog); ok = true; } catch (Exception ex) { err = ex.Message; }
                // BeginInvoke can throw once the form's handle is gone, for example if the window
                // was closed during the download; the result is then dropped.
                try { BeginInvoke(new Action(() => OnApplied(ok, err))); } catch { }
            });
        }

        /// <summary>曲库同步工具没装就下载：直接从静态文件地址下载。</summary>
        private void GetSongTool()
        {
            // One download at a time: songBusy and the disabled button both stay set until the
            // UI-thread callback below.
            if (songBusy) return;
            songBusy = true; btnSong.Enabled = false; lbSongState.ForeColor = Warn; lbSongState.Text = "正在下载…";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string err = ""; string dest = ""; byte[] data = null;
                try
                {
                    // No progress callback is passed, so the row shows only 正在下载… until the
                    // download finishes.
                    data = ClientUpdateService.Download("https://downloads.example/photos/songtool.exe", 60000, null);
                    // A payload under 20000 bytes counts as incomplete and nothing is written.
                    if (data.Length < 20000) throw new Exception("下载到的文件不完整");
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "东西曲库同步工具");
                    System.IO.Directory.CreateDirectory(dir);
                    // The file is saved under the 6.1 file name in the per-user folder, which is
                    // one of the paths FindSongTool checks.
                    dest = System.IO.Path.Combine(dir, "曲库同步工具6.1.exe");
                    System.IO.File.WriteAllBytes(dest, data);
                    // songExe changes only after the write succeeds, so a failed download leaves
                    // it empty and the button still offers a download.
                    songExe = dest;
                }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // The busy flag and the button are reset on both success and failure.
                        songBusy = false; btnSong.Enabled = true;
                        if (err.Length > 0)
                        {
                            lbSongState.Text = "下载失败"; lbSongState.ForeColor = Bad;
                            Config.Log("下载曲库同步工具失败：" + err);
                            MessageBox.Show("曲库同步工具下载失败：" + err + "\r\n可以点「手动下载」到官网自己下。", "软件管理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        lbSongVer.Text = VerOf(songExe);
                        lbSongState.Text = "已安装"; lbSongState.ForeColor = Dim;
                        btnSong.Text = "打开";
                        Config.Log("曲库同步工具已下载：" + songExe);
                    }));
                }
                catch { }
            });
        }
        /// <summary>手动下载兜底只指向最新客户端安装器。</summary>
        private static void OpenManual()
        {
            try
            {
                System.Diagnostics.Process.Start("https://downloads.example/photos/desk_setup.exe");
            }
            catch (Exception ex) { MessageBox.Show("打不开下载地址：" + ex.Message, "软件管理", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Values of 1,048,576 bytes or more show one decimal in MB, and smaller ones show whole
        /// KB: 1,572,864 gives 1.5 MB and 512,000 gives 500 KB.
        /// </summary>
        private static string Mb(long n) { return n >= 1 << 20 ? (n / 1048576.0).ToString("0.0") + " MB" : (n / 1024.0).ToString("0") + " KB"; }

        /// <summary>实时显示下载：进度条 + 百分比 + 已下/总大小 + 当前速度。下载线程会高频回调，这里限流。</summary>
        private void ReportProgress(long done, long total)
        {
            // Runs on the download thread. A callback is dropped if the percent is unchanged and
            // under 150 ms have passed, or if it changed but under 60 ms have passed. For example,
            // after a post at tick 1000 with 40%, a call at tick 1100 with 40% is dropped, but one
            // with 41% is posted.
            int now = Environment.TickCount;
            // A total of 0 or less means the size is unknown and shows as 0%. The product done*100
            // is computed in long.
            int pct = total > 0 ? (int)(done * 100 / total) : 0;
            bool pctChanged = pct != lastPct;
            if (!pctChanged && now - lastTick < 150) return;   // 百分比没动就最多 6.7Hz
            if (pctChanged && now - lastTick < 60) return;     // 百分比变了也至少隔 60ms
            lastPct = pct; lastTick = now;
            try { BeginInvoke(new Action(() => ShowProgress(done, total, pct))); } catch { }
        }
        private void ShowProgress(long done, long total, int pct)
        {
            if (IsDisposed) return;
            bar.Value = pct;
            // Elapsed time has a floor of 0.3 s so the first samples cannot show huge speeds. For
            // example, 3,145,728 bytes after 2 s is 1536 KB/s, shown as 1.5 MB/s.
            double secs = Math.Max(0.3, (DateTime.Now - dlStart).TotalSeconds);
            double kbps = done / 1024.0 / secs;
            string speed = kbps >= 1024 ? (kbps / 1024).ToString("0.0") + " MB/s" : kbps.ToString("0") + " KB/s";
            string size = total > 0 ? " · " + Mb(done) + " / " + Mb(total) : "";
            // At 100% the wording switches from downloading to verifying and installing.
            lbStatus.Text = (pct >= 100 ? "下载完成，正在校验并安装 v" : "正在下载 v") + dlVer + " " + pct + "%" + size + " · " + speed;
        }
        private void OnApplied(bool ok, string err)
        {
            if (IsDisposed) return;
            // On success, busy stays true and the buttons stay disabled; only the status line
            // changes.
            if (ok) { bar.Value = 100; lbStatus.ForeColor = Color.FromArgb(92, 201, 138); lbStatus.Text = "v" + dlVer + " 已下载完成，正在安装并重新打开…"; return; }
            busy = false; bar.Visible = false;
            // The update button comes back only if found is still set, so the user can retry.
            btnNow.Text = "立即更新"; btnCheck.Enabled = true; SetUpdateBtn(found != null);
            lbStatus.ForeColor = Bad; lbStatus.Text = "更新失败：" + (err.Length > 0 ? err : "未知原因") + "　可重试，或点「手动下载」";
            Config.Log("软件管理更新失败：" + err);
        }
        /// <summary>
        /// Calls apply on the calling thread with no progress callback and shows any exception in
        /// lbStatus.
        /// </summary>
        private void ApplyWithoutProgress(CloudUpdateInfo info)
        {
            try { apply(info, null); }
            catch (Exception ex) { lbStatus.Text = "升级失败：" + ex.Message; lbStatus.ForeColor = Bad; btnCheck.Enabled = true; }
        }

        /// <summary>
        /// Checks four fixed paths in order: the program folder with both names, then the per-user
        /// folder. After that it asks WallpaperApp.FindSongExe to search each folder. Any exception
        /// gives an empty string.
        /// </summary>
        private static string FindSongTool()
        {
            try
            {
                // 找曲库工具：程序目录 / 本地应用数据目录
                string songDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "东西曲库同步工具");
                // 新旧两种文件名都认。
                string[] candidates = new string[] { System.IO.Path.Combine(Application.StartupPath, "曲库同步工具.exe"), System.IO.Path.Combine(Application.StartupPath, "曲库同步工具6.1.exe"), System.IO.Path.Combine(songDir, "曲库同步工具6.1.exe"), System.IO.Path.Combine(songDir, "曲库同步工具.exe") };
                for (int i = 0; i < candidates.Length; i++) if (System.IO.File.Exists(candidates[i])) return candidates[i];
                string found = WallpaperApp.FindSongExe(Application.StartupPath);
                if (found.Length == 0) found = WallpaperApp.FindSongExe(songDir);
                return found;
            }
            catch { return ""; }
        }
        /// <summary>
        /// When the metadata is missing, this takes the first run of digits and single dots from
        /// the file name. For example, 曲库同步工具6.1 gives 6.1, and a name with no digits gives —.
        /// </summary>
        private static string VerOf(string exe)
        {
            // 版本元数据优先：新版文件名已经不带版本，不能再靠文件名猜。
            try
            {
                string fv = (System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "").Trim();
                if (fv.Length > 0 && fv != "0.0.0.0") return fv;
            }
            catch { }
            string name = System.IO.Path.GetFileNameWithoutExtension(exe);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool lastDot = false;
            foreach (char c in name)
            {
                if (char.IsDigit(c)) { sb.Append(c); lastDot = false; continue; }
                if (c == '.' && sb.Length > 0 && !lastDot) { sb.Append('.'); lastDot = true; continue; }
                // The first character after the number that is neither a digit nor a single dot
                // ends the scan, so only the first number group is kept. A second dot in a row
                // also ends it, and the trailing dot is trimmed.
                if (sb.Length > 0) break;
            }
            string s = sb.ToString().TrimEnd('.');
            return s.Length > 0 ? s : "—";
        }

        private void Check(bool manual)
        {
            if (checking) return;
            checking = true; btnCheck.Enabled = false;
            if (manual) { lbStatus.Text = "正在检查新版本…"; lbStatus.ForeColor = Dim; }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                CloudUpdateInfo info = null; string err = "";
                try { info = ClientUpdateService.Fetch(); } catch (Exception ex) { err = ex.Message; }
                // If BeginInvoke fails, OnChecked will never run, so checking is reset here.
                try { BeginInvoke(new Action(() => OnChecked(info, err, manual))); } catch { checking = false; }
            });
        }

        private void OnChecked(CloudUpdateInfo info, string err, bool manual)
        {
            // checking and the button are reset before the disposed and busy returns, so a later
            // check can still run.
            checking = false; try { btnCheck.Enabled = true; } catch { }
            if (IsDisposed) return;
            if (busy) return; // 立即更新占用状态栏；检查不能覆盖进度/结果文字。
            string when = DateTime.Now.ToString("HH:mm");
            // A null result or an empty version counts as a failed check.
            if (info == null || info.Version.Length == 0)
            {
                lbSelfState.Text = "检查失败"; lbSelfState.ForeColor = Bad;
                lbStatus.Text = "连不上更新服务器（" + (err.Length > 0 ? err : "没有取到版本信息") + "）。" + when + " 检查";
                lbStatus.ForeColor = Bad;
                // The note is replaced only while it still shows the first placeholder, so notes
                // from an earlier successful check stay.
                if (noteBox.Text == "正在读取版本信息…") SetNote("当前版本 v2026.12.16.2。\r\n网络恢复后可直接点「检查更新」重试。");
                if (manual) MessageBox.Show("检查更新失败：" + (err.Length > 0 ? err : "没有获取到版本信息"), "软件更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The server version is compared with the version built into this window. Only a newer
            // one stores found and enables the update.
            if (ClientUpdateService.IsNewer(info.Version, "2026.12.16.2"))
            {
                found = info;
                lbSelfState.Text = "可更新到 v" + info.Version; lbSelfState.ForeColor = Warn;
                SetUpdateBtn(true);
                SetNote(info.Notes.Length > 0 ? info.Notes : "新版本 v" + info.Version + " 已发布。");
                lbStatus.Text = "有可用更新，点「立即更新」后台下载，装完自动重新打开。";
                lbStatus.ForeColor = Warn;
            }
            else
            {
                found = null;
                lbSelfState.Text = "已是最新"; lbSelfState.ForeColor = Color.FromArgb(92, 201, 138);
                SetUpdateBtn(false);
                SetNote("当前版本 v2026.12.16.2 已是最新。\r\n程序每次启动都会自动检查并升级到最新版，平时不用管它。");
                lbStatus.Text = when + " 检查完成";
                lbStatus.ForeColor = Dim;
                if (manual) MessageBox.Show("当前已是最新版本 v2026.12.16.2。", "软件更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        private void DragForm(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag. Mouse capture is released first so Windows can
            // take over the press and run its own move.
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); // 借系统做无边框窗口拖动
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a 1 px grey frame, since the window has no system border. Width-1 and Height-1
            // keep the right and bottom edges inside the surface.
            using (Pen p = new Pen(Color.FromArgb(58, 58, 58))) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
        private void SetNote(string s)
        {
            noteBox.Text = s;
            // Notes longer than 190 characters get a vertical scroll bar; shorter notes get none.
            noteBox.ScrollBars = s.Length > 190 ? ScrollBars.Vertical : ScrollBars.None;
        }
    }
}
