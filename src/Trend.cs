/*
 * Draws a 14-day chart ending on the journal's report day. SetJournal groups the readings by their
 * yyyy-MM-dd day key and builds one Statistics per day. OnPaint scales the daily systolic and
 * diastolic means into the plot area over a labelled grid. Days without readings leave gaps in
 * both lines.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace MaestroPressure
{
    internal sealed class Trend : Control
    {
        /// <summary>
        /// One entry per day, oldest first; empty until a journal is set.
        /// </summary>
        private Statistics[] data = new Statistics[0];
        /// <summary>
        /// Oldest day shown: the report day minus 13, so the 14 days end on the report day itself.
        /// </summary>
        private DateTime first;
        public Trend()
        {
            DoubleBuffered = true;
            BackColor = Theme.Panel;
            AccessibleName = "График средних значений давления за 14 дней";
        }
        public void SetJournal(Journal journal)
        {
            if (journal == null) data = new Statistics[0];
            else
            {
                first = journal.ReportDay().AddDays(-13);
                // A lookup yields an empty sequence for a missing key, so a day without readings
                // gets a Statistics with Count 0 instead of failing.
                ILookup<string, Reading> groups = journal.readings.ToLookup(r => r.day);
                data = Enumerable.Range(0, 14)
                    .Select(i => Statistics.For(groups[first.AddDays(i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)])).ToArray();
            }
            // Requests a repaint with the new data.
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush text = new SolidBrush(Theme.Muted))
            using (Pen sys = new Pen(Theme.Red, 2.4f))
            using (Pen dia = new Pen(Color.FromArgb(112, 196, 247), 2.4f))
            using (Pen grid = new Pen(Theme.Pale))
            {
                if (!data.Any(s => s.Count > 0)) { g.DrawString("После синхронизации здесь появится график.", Font, text, 18, 18); return; }
                var measuredDays = data.Where(s => s.Count > 0).ToList();
                // The axis rounds outward to multiples of 10 and always covers 60 to 160. A lowest
                // diastolic of 54 and a highest systolic of 171 give 50 to 180.
                int min = Math.Min(60, measuredDays.Min(s => s.MinDia) / 10 * 10);
                int max = Math.Max(160, (measuredDays.Max(s => s.MaxSys) + 9) / 10 * 10);
                float left = 54, right = Width - 25, top = 25, bottom = Height - 46;
                // Skips drawing when the control is too small to leave a plot area.
                if (right <= left || bottom <= top) return;
                for (int i = 0; i <= 4; i++)
                {
                    // Five grid lines split the range into quarters, labelled from max at the top.
                    // With integer division, 50 to 180 gives 180, 148, 115, 83, 50.
                    float y = top + (bottom - top) * i / 4;
                    g.DrawLine(grid, left, y, right, y);
                    g.DrawString((max - (max - min) * i / 4).ToString(), Font, text, 13, y - 8);
                }
                DrawSeries(g, sys, s => s.Sys, left, right, top, bottom, min, max);
                DrawSeries(g, dia, s => s.Dia, left, right, top, bottom, min, max);
                for (int i = 0; i < data.Length; i++)
                    if (i % 2 == 0 || i == data.Length - 1)
                    {
                        // Once data is set from a journal it always has 14 entries, so the divisor
                        // is 13 and days are evenly spaced from left to right.
                        float x = left + (right - left) * i / (data.Length - 1);
                        g.DrawString(first.AddDays(i).ToString("dd.MM"), Font, text, x - 16, bottom + 8);
                    }
            }
        }
        /// <summary>
        /// Plots one point per measured day and joins only measured days that sit next to each
        /// other.
        /// </summary>
        private void DrawSeries(Graphics g, Pen pen, Func<Statistics, double> value, float left, float right, float top, float bottom, int min, int max)
        {
            PointF? previous = null;
            using (SolidBrush brush = new SolidBrush(pen.Color))
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // Clearing previous breaks the line across a day without readings.
                    if (data[i].Count == 0) { previous = null; continue; }
                    // The height is the value's fraction of min..max, measured up from the bottom;
                    // a mean of 115 on a 50 to 180 axis sits halfway up.
                    PointF point = new PointF(left + (right - left) * i / (data.Length - 1), bottom - (bottom - top) * (float)(value(data[i]) - min) / (max - min));
                    if (previous.HasValue) g.DrawLine(pen, previous.Value, point);
                    // A 7-pixel dot centered on each point marks every measured day, so a lone day
                    // between gaps still shows.
                    g.FillEllipse(brush, point.X - 3.5f, point.Y - 3.5f, 7, 7);
                    previous = point;
                }
            }
        }
    }
}
