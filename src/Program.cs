/*
 * A control that holds one clamped integer and draws itself: setting Value stores the number and
 * requests a repaint, and OnPaint turns the stored number and the current size into a fill width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DaldeRia
{
    internal class ThinBar : Control
    {
        int val;

        public ThinBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(22, 22, 22);
        }

        public int Value
        {
            get { return val; }
            set
            {
                // For example, 150 becomes 100 and -5 becomes 0, so a repeated out-of-range value
                // hits the early return.
                int v = value < 0 ? 0 : value > 100 ? 100 : value;
                if (v == val) return;
                val = v;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle track = new Rectangle(0, 0, Width, Height);
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(42, 42, 42)))
                g.FillRectangle(trackBrush, track);
            // The fill spans the interior inside the one-pixel border: at Width 102 and val 50,
            // fill is 50 pixels.
            int fill = (int)Math.Round((Width - 2) * val / 100.0);
            if (fill > 0)
            {
                using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(245, 165, 36)))
                    g.FillRectangle(fillBrush, 1, 1, fill, Math.Max(1, Height - 2));
            }
            // The border is drawn last so it sits over the track and fill; Width - 1 keeps its
            // right and bottom edges inside the control.
            using (Pen p = new Pen(Color.FromArgb(58, 58, 58)))
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    internal static class Program
    {
        // 关窗口（标题栏的 ×）要先过管理员验证，没通过就不关
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            SoftwareForm form = new SoftwareForm(ClientUpdateService.Apply);
            form.FormClosing += (object sender, FormClosingEventArgs e) => { if (!ExitGate.Confirm()) e.Cancel = true; };
            Application.Run(form);
        }
    }
}
