/*
 * Holds the helpers the other test classes share: the test folder, the sample journal path, fresh
 * temp folder paths and a walk over all controls. It also tests the program as a whole, with a
 * --preview run that writes page pictures and with the dashboard's texts and grids built from the
 * sample journal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MaestroPressure.Tests
{
    public class ProgramTests
    {
        internal static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string Sample = Path.Combine(Here, "journal.json");

        internal static string NewFolder()
        {
            // Only makes a unique path under the temp folder; nothing here creates it.
            return Path.Combine(Path.GetTempPath(), "maestro-test-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void PreviewWritesOnePictureForEveryPage()
        {
            string output = NewFolder();
            var start = new ProcessStartInfo("mono", "MaestroPressure.exe --preview \"" + Sample + "\" \"" + output + "\"") { WorkingDirectory = Here, UseShellExecute = false };
            using (Process program = Process.Start(start))
            {
                // Allows up to two minutes for the preview run, which must exit with 0.
                Assert.True(program.WaitForExit(120000));
                Assert.Equal(0, program.ExitCode);
            }
            // Exactly five pictures, screen-0 to screen-4; with single digits, sorting by name
            // matches page order.
            Assert.Equal(Enumerable.Range(0, 5).Select(i => "screen-" + i + ".png"),
                Directory.GetFiles(output, "*.png").Select(Path.GetFileName).OrderBy(n => n));
        }

        internal static IEnumerable<Control> All(Control parent)
        {
            // Depth first, each control before its children; the parent itself is not included.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        [Fact]
        public void PagesShowTheSampleJournal()
        {
            using (var form = new Dashboard(new Disk(NewFolder()), Journal.Parse(File.ReadAllBytes(Sample))))
            {
                var texts = All(form).Select(c => c.Text).ToList();
                // Seven days ending on the report day: a reading with no pulse leaves the pulse
                // mean, and the slot "night" counts as evening.
                Assert.Contains("142 / 90", texts);
                Assert.Contains("139 / 88", texts);
                Assert.Contains("72 уд/мин", texts);
                Assert.Contains("14 изм.    Диапазон  128–151 / 83–95\r\nУтро  134 / 86  (6)    День  151 / 95  (1)    Вечер  141 / 88  (7)", texts);
                // Three grids, in control order, with 28, 2 and 3 rows; 28 is the sample's reading
                // count.
                Assert.Equal(new[] { 28, 2, 3 }, All(form).OfType<DataGridView>().Select(g => g.Rows.Count));
                Assert.Contains(texts, t => t.Contains("Работа  ·  Wi-Fi сохранён  ·  GPS не задан  ·  только Wi-Fi") && t.Contains("верхнее ≥ 160 или нижнее ≥ 100"));
            }
        }
    }
}
