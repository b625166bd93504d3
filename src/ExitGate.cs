/*
 * Guards exit behind a modal dialog: Confirm shows ExitForm, whose Submit runs ExitGate.Check on a
 * pool thread and closes the dialog with OK only when Check returns an empty string. Check first
 * accepts the optional exit_pwd value read by LocalPwd. Otherwise it posts the account and
 * password as form data through Post and scans the reply with HasOk and Str, requiring an ok flag
 * and a role containing 管理. Any non-empty string from Check is a message shown in the dialog, and
 * Post changes the process-wide TLS setting on every call.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DaldeRia
{
    // 退出前先验证平台管理员账号，验证通过后才退出
    internal static class ExitGate
    {
        /// <summary>
        /// Sent twice on each login post: as the token form field and as the X-Api-Token header.
        /// </summary>
        private const string CloudToken = "YOUR_API_TOKEN";

        /// <summary>
        /// Returns true only when the dialog ends with OK, which only Submit sets after a passing
        /// Check; the ×, Cancel and Esc all end with Cancel. The using block disposes the form,
        /// because a form shown with ShowDialog is not disposed when it closes.
        /// </summary>
        public static bool Confirm()
        {
            using (ExitForm f = new ExitForm())
            {
                // Keeps the dialog above the full-screen viewer window.
                f.TopMost = true;
                return f.ShowDialog() == DialogResult.OK;
            }
        }

        // 配置文件里可选的本机退出密码
        public static string LocalPwd()
        {
            try
            {
                // A missing file, or any read error swallowed by the catch below, yields "", which
                // Check treats as no local password.
                if (!File.Exists(Config.FilePath)) return "";
                foreach (string raw in File.ReadAllLines(Config.FilePath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    // Skips lines without '=' and lines whose key would be empty, such as "=abc".
                    if (eq <= 0) continue;
                    // The first matching key wins, even if its value is empty; e.g. "  Exit_Pwd =
                    // 1234 " matches case-insensitively and returns "1234".
                    if (line.Substring(0, eq).Trim().ToLowerInvariant() == "exit_pwd")
                        return line.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return "";
        }

        // 返回空串表示通过，否则返回提示文案
        public static string Check(string user, string pass)
        {
            // Only the account is trimmed, so spaces around the password count as part of it.
            user = (user ?? "").Trim();
            pass = pass ?? "";
            if (user.Length == 0) return "请填写账号";
            if (pass.Length == 0) return "请填写密码";

            // The local password is tried before the network, so it works offline, and any
            // non-empty account name is accepted with it.
            string local = LocalPwd();
            if (local.Length > 0 && pass == local)
            {
                Config.Log("退出验证通过（本机应急密码）");
                return "";
            }

            string body;
            try
            {
                // Escaping keeps an '&' or '=' inside the password from splitting the form body.
                body = Post("https://api.viewer.example/api/people/login",
                    "account=" + Uri.EscapeDataString(user) +
                    "&password=" + Uri.EscapeDataString(pass) +
                    "&token=" + Uri.EscapeDataString(CloudToken));
            }
            catch (Exception ex)
            {
                // Also reached on HTTP error statuses, because GetResponse throws WebException for
                // them.
                Config.Log("退出验证失败（网络）：" + ex.Message);
                return "连不上服务器，暂时无法验证管理员密码";
            }

            // A reply without ok true, including an empty body, counts as wrong credentials and is
            // not logged.
            if (!HasOk(body)) return "账号或密码不正确";

            string role = Str(body, "role");
            // Substring test: a role of "系统管理员" passes; a missing role reads as "" and is refused.
            if (role.Length == 0 || role.IndexOf("管理") < 0)
            {
                Config.Log("退出被拒（非管理员）：" + user + " / " + role);
                return "只有管理员账号可以退出";
            }

            Config.Log("退出验证通过：" + user);
            return "";
        }

        private static string Post(string url, string body)
        {
            try
            {
                // Process-wide setting that also applies to every later request in the process.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch
            {
                // Fallback for when the combined value is rejected.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                catch { }
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // No proxy: the request connects directly, ignoring the system proxy.
            req.Proxy = null;
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.Headers["X-Api-Token"] = CloudToken;
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.KeepAlive = false;
            byte[] data = Encoding.UTF8.GetBytes(body);
            // Byte count, not character count: each Chinese character takes three bytes in UTF-8.
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                    using (StreamReader sr = new StreamReader(rs, Encoding.UTF8))
                        return sr.ReadToEnd();
        }

        private static bool HasOk(string json)
        {
            // Strips spaces and line breaks so that { "ok" : true } becomes {"ok":true}; tabs are
            // not removed.
            string compact = (json ?? "").Replace(" ", "").Replace("\r", "").Replace("\n", "");
            // The flag is matched anywhere in the text and ignores case, so "OK":TRUE also passes.
            return compact.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Str(string json, string key)
        {
            string src = json ?? "";
            // Finds the first quoted key, ignoring case. E.g. {"role": "超级管理员"}: the colon follows
            // the key, q1 is the next quote and q2 the one after, giving 超级管理员.
            int i = src.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            int colon = src.IndexOf(':', i);
            if (colon < 0) return "";
            int q1 = src.IndexOf('"', colon + 1);
            if (q1 < 0) return "";
            int q2 = src.IndexOf('"', q1 + 1);
            if (q2 < 0) return "";
            return src.Substring(q1 + 1, q2 - q1 - 1);
        }
    }

    /// <summary>
    /// Borderless dialog that collects the account and password and closes with OK only after
    /// ExitGate.Check passes.
    /// </summary>
    internal class ExitForm : Form
    {
        private readonly TextBox userBox;
        private readonly TextBox passBox;
        private readonly Button okBtn;
        private readonly Label msg;
        /// <summary>
        /// True while a check is running; it stops a second Enter or click from starting another
        /// one.
        /// </summary>
        private bool busy;

        public ExitForm()
        {
            Text = "退出验证";
            // With no system frame, the custom header supplies the title, the close × and
            // dragging, and OnPaint draws the outline.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 250);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            BackColor = Color.FromArgb(22, 22, 22);
            ForeColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9.5f);

            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = 34;
            head.BackColor = Color.FromArgb(16, 16, 16);
            Label headName = new Label();
            headName.Text = "退出验证";
            headName.ForeColor = Color.FromArgb(234, 234, 234);
            headName.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            headName.SetBounds(14, 7, 200, 20);
            headName.BackColor = Color.Transparent;
            head.Controls.Add(headName);
            Label headClose = new Label();
            headClose.Text = "×";
            headClose.ForeColor = Color.FromArgb(208, 208, 208);
            headClose.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
            headClose.TextAlign = ContentAlignment.MiddleCenter;
            // Placed from the 420-pixel design width (x = 378); the right anchor keeps it at the
            // edge after DPI scaling.
            headClose.SetBounds(ClientSize.Width - 42, 3, 34, 28);
            headClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            headClose.Cursor = Cursors.Hand;
            headClose.Click += (object sender, EventArgs e) => { DialogResult = DialogResult.Cancel; Close(); };
            headClose.MouseEnter += (object sender, EventArgs e) => { headClose.ForeColor = Color.White; };
            headClose.MouseLeave += (object sender, EventArgs e) => { headClose.ForeColor = Color.FromArgb(208, 208, 208); };
            head.Controls.Add(headClose);
            // Both the header and its title text start a window drag.
            head.MouseDown += DragForm;
            headName.MouseDown += DragForm;
            Controls.Add(head);

            Label title = new Label();
            title.Text = "退出需要管理员密码";
            title.Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold);
            title.ForeColor = Color.White;
            // Y values are measured from below the 34-pixel header; the loop below shifts every
            // control except the header down by 34.
            title.SetBounds(22, 14, 380, 26);
            Controls.Add(title);

            Label hint = new Label();
            hint.Text = "填入后台管理员账号和登录密码，验证通过后才会退出。";
            hint.ForeColor = Color.FromArgb(150, 150, 150);
            hint.SetBounds(22, 42, 378, 20);
            Controls.Add(hint);

            Label userLabel = new Label();
            userLabel.Text = "账号";
            userLabel.ForeColor = Color.FromArgb(200, 200, 200);
            userLabel.SetBounds(22, 74, 44, 22);
            Controls.Add(userLabel);
            userBox = new TextBox();
            // The account is prefilled, so Shown moves focus to the empty password box.
            userBox.Text = "admin";
            userBox.SetBounds(74, 72, 320, 26);
            userBox.BackColor = Color.FromArgb(28, 28, 28);
            userBox.ForeColor = Color.White;
            userBox.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(userBox);

            Label passLabel = new Label();
            passLabel.Text = "密码";
            passLabel.ForeColor = Color.FromArgb(200, 200, 200);
            passLabel.SetBounds(22, 110, 44, 22);
            Controls.Add(passLabel);
            passBox = new TextBox();
            passBox.SetBounds(74, 108, 320, 26);
            passBox.BackColor = Color.FromArgb(28, 28, 28);
            passBox.ForeColor = Color.White;
            passBox.BorderStyle = BorderStyle.FixedSingle;
            passBox.UseSystemPasswordChar = true;
            Controls.Add(passBox);

            msg = new Label();
            msg.Text = "";
            msg.ForeColor = Color.FromArgb(224, 106, 90);
            msg.SetBounds(74, 140, 320, 22);
            Controls.Add(msg);

            okBtn = new Button();
            okBtn.Text = "验证并退出";
            okBtn.SetBounds(214, 176, 110, 36);
            okBtn.FlatStyle = FlatStyle.Flat;
            okBtn.FlatAppearance.BorderSize = 0;
            okBtn.BackColor = Color.FromArgb(192, 58, 43);
            okBtn.ForeColor = Color.White;
            okBtn.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            // okBtn has no DialogResult, so clicking it never closes the form directly; only
            // Submit's success path does.
            okBtn.Click += (object sender, EventArgs e) => Submit();
            Controls.Add(okBtn);

            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.SetBounds(334, 176, 60, 36);
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.FlatAppearance.BorderSize = 0;
            cancel.BackColor = Color.FromArgb(39, 39, 39);
            cancel.ForeColor = Color.White;
            // Setting DialogResult makes a click close the modal dialog with Cancel.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            // 标题栏以下的控件整体下移
            foreach (Control c in Controls) if (c != head) c.Top += 34;

            // Enter clicks okBtn and therefore runs Submit; Esc acts as Cancel.
            AcceptButton = okBtn;
            CancelButton = cancel;
            Shown += (object sender, EventArgs e) => { if (passBox.Text.Length == 0) passBox.Focus(); };
        }

        private void Submit()
        {
            if (busy) return;
            busy = true;
            okBtn.Enabled = false;
            okBtn.Text = "验证中…";
            msg.ForeColor = Color.FromArgb(150, 150, 150);
            msg.Text = "正在向云端服务器验证…";
            // The text is read here on the UI thread; the worker below must not touch the
            // controls.
            string user = userBox.Text;
            string pass = passBox.Text;
            // Check can block on the network for up to the 15-second timeouts, so it runs off the
            // UI thread to keep the dialog responsive.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = "";
                // An unexpected exception becomes a displayed message instead of being lost on the
                // pool thread.
                try { err = ExitGate.Check(user, pass); }
                catch (Exception ex) { err = "验证出错：" + ex.Message; }
                try
                {
                    // Marshals the result back to the UI thread; the empty catch covers a form
                    // whose handle no longer exists, where BeginInvoke throws.
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        busy = false;
                        okBtn.Enabled = true;
                        okBtn.Text = "验证并退出";
                        if (err.Length == 0)
                        {
                            DialogResult = DialogResult.OK;
                            Close();
                        }
                        else
                        {
                            msg.ForeColor = Color.FromArgb(224, 106, 90);
                            msg.Text = err;
                            // Selecting the password lets the user's next typing replace it.
                            passBox.SelectAll();
                            passBox.Focus();
                        }
                    });
                }
                catch { }
            });
        }

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        private void DragForm(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture();
            // Passes the press to Windows as a press on the caption area, so the borderless form
            // moves with the mouse.
            SendMessage(this.Handle, 0xA1, 2, 0);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The -1 keeps the one-pixel outline inside the form, because DrawRectangle covers
            // width + 1 pixels.
            using (Pen bp = new Pen(Color.FromArgb(58, 58, 58)))
                e.Graphics.DrawRectangle(bp, 0, 0, this.Width - 1, this.Height - 1);
        }
    }
}
