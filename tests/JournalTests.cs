/*
 * Checks that Disk keeps a parsed journal and the saved connection across new Disk objects on the
 * same folder, and that Journal.Parse refuses input that is not a phone journal.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace MaestroPressure.Tests
{
    public class JournalTests
    {
        [Fact]
        public void DiskKeepsJournalAndConnectionAcrossStarts()
        {
            string folder = ProgramTests.NewFolder();
            byte[] bytes = File.ReadAllBytes(ProgramTests.Sample);
            var disk = new Disk(folder);
            disk.SaveJournal(Journal.Parse(bytes), bytes);
            disk.SaveConnection(new Connection { key = "0aff", auto = true, mode = "bt", device = "6f1c2d4e-8a3b-4c5d-9e7f-1a2b3c4d5e6f", bluetooth = 0x001122334455 });

            var again = new Disk(folder);
            Connection connection = again.LoadConnection();
            // The connection fields come back as saved; the device field is checked by using it to
            // load the journal.
            Assert.Equal(new object[] { "0aff", true, "bt", 0x001122334455UL }, new object[] { connection.key, connection.auto, connection.mode, connection.bluetooth });
            Journal journal = again.LoadJournal(connection.device);
            Assert.Equal(28, journal.readings.Length);
            Assert.Equal(new DateTime(2026, 12, 10), journal.ReportDay());
            // A device id that was never saved gives null rather than an error.
            Assert.Null(again.LoadJournal(Guid.NewGuid().ToString()));
        }

        [Fact]
        public void ParseRefusesWhatIsNotAJournal()
        {
            string valid = File.ReadAllText(ProgramTests.Sample);
            // These are refused in turn: a JSON array, text that is not JSON, a device that is not
            // a GUID, and a journal whose plan key is renamed, so plan stays null.
            foreach (string text in new[] { "[1, 2]", "не JSON", valid.Replace("6f1c2d4e-8a3b-4c5d-9e7f-1a2b3c4d5e6f", "phone"), valid.Replace("\"plan\"", "\"schedule\"") })
                Assert.Throws<InvalidDataException>(() => Journal.Parse(Encoding.UTF8.GetBytes(text)));
        }
    }
}
