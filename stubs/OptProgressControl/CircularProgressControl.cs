// Small working replacement for the outside control OptProgressControl.CircularProgressControl (a
// spinning "busy" indicator), with only the members the station browser uses: ticks drawn round a
// circle, the highlighted tick turning on a timer between Start and Stop.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OptProgressControl
{
    public class CircularProgressControl : Control
    {
        public enum Direction
        {
            CLOCKWISE,
            ANTICLOCKWISE
        }

        private const int Ticks = 12;
        private readonly Timer timer = new Timer();
        private int position;

        public CircularProgressControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            TickColor = Color.Black;
            timer.Interval = 100;
            timer.Tick += (sender, e) =>
            {
                position = (position + (Rotation == Direction.CLOCKWISE ? 1 : Ticks - 1)) % Ticks;
                Invalidate();
            };
        }

        /// <summary>Milliseconds between two steps.</summary>
        public int Interval
        {
            get { return timer.Interval; }
            set { timer.Interval = value; }
        }

        public Direction Rotation { get; set; }

        /// <summary>Angle in degrees of the first tick, clockwise from the positive x axis.</summary>
        public int StartAngle { get; set; }

        public Color TickColor { get; set; }

        public void Start()
        {
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
            position = 0;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = Width / 2f, cy = Height / 2f;
            float outer = Math.Min(cx, cy) - 2, inner = outer / 2;
            for (int i = 0; i < Ticks; i++)
            {
                // The current tick is drawn solid; those behind it fade out.
                int age = (Rotation == Direction.CLOCKWISE ? position - i : i - position + Ticks) % Ticks;
                if (age < 0)
                    age += Ticks;
                int alpha = timer.Enabled ? 255 - age * 200 / Ticks : 60;
                double angle = (StartAngle + i * 360.0 / Ticks) * Math.PI / 180;
                using (Pen pen = new Pen(Color.FromArgb(alpha, TickColor), Math.Max(2f, outer / 6)))
                {
                    pen.StartCap = pen.EndCap = LineCap.Round;
                    e.Graphics.DrawLine(pen,
                        cx + (float)(inner * Math.Cos(angle)), cy + (float)(inner * Math.Sin(angle)),
                        cx + (float)(outer * Math.Cos(angle)), cy + (float)(outer * Math.Sin(angle)));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
