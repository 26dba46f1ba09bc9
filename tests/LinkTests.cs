using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MaestroPressure.Tests
{
    /// <summary>
    /// Runs against the phone stand-in on 127.0.0.1 (the tests' App.config points discovery there).
    /// The tests of one class run one after another, so only one stand-in holds the UDP port.
    /// </summary>
    public class LinkTests
    {
        sealed class Phone : IDisposable
        {
            readonly Process process;
            public readonly string Code;
            public Phone()
            {
                process = Process.Start(new ProcessStartInfo("mono", "Phone.exe") { WorkingDirectory = ProgramTests.Here, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                for (string line; Code == null && (line = process.StandardOutput.ReadLine()) != null;)
                {
                    Match match = Regex.Match(line, @"Код сопряжения: (\d{4})");
                    if (match.Success) Code = match.Groups[1].Value;
                }
            }
            // The stand-in hands out a new key at the next fetch with the key.
            public void RenewKey()
            {
                process.StandardInput.WriteLine("k");
            }
            public void Dispose()
            {
                // Killing the process closes its listeners, so the next test can bind the
                // discovery port.
                process.Kill();
                process.WaitForExit();
                process.Dispose();
            }
        }

        [Fact]
        public void PairsWithTheCodeThenFetchesWithTheKeptKey()
        {
            byte[] sample = File.ReadAllBytes(ProgramTests.Sample);
            using (var phone = new Phone())
            {
                byte[] kept = null, renewed = null;
                // Discovery without a key takes the plain answer, and pairing with the printed
                // code delivers a 32-byte key through the callback.
                Assert.Equal(sample, Link.Wifi(Discovery.Find(null, CancellationToken.None), null, CancellationToken.None, phone.Code, k => kept = k));
                Assert.Equal(32, kept.Length);
                Assert.Equal(sample, Link.Wifi(Discovery.Find(kept, CancellationToken.None), kept, CancellationToken.None, null, k => renewed = k));
                Assert.Equal(kept, renewed);
                // A phone that holds another key is not taken for ours.
                Assert.Throws<PhoneNotFoundException>(() => Discovery.Find(new byte[32], CancellationToken.None));
            }
        }

        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext posts to the thread that first made one, which
        /// among the tests' threads need not be the one pumping this form.
        /// </summary>
        sealed class FormContext : SynchronizationContext
        {
            readonly Control form;
            public FormContext(Control form) { this.form = form; }
            /// <summary>
            /// BeginInvoke runs each posted callback on the form's own thread; only Post is
            /// replaced.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) { form.BeginInvoke(callback, state); }
        }

        [Fact]
        public void TimerSyncKeepsTheRenewedKeyOnDisk()
        {
            using (var phone = new Phone())
            {
                byte[] paired = null;
                Link.Wifi(Discovery.Find(null, CancellationToken.None), null, CancellationToken.None, phone.Code, k => paired = k);
                string folder = ProgramTests.NewFolder();
                // The key is saved in the form Link.Key reads: BitConverter gives "0A-FF", and
                // with the dashes removed that becomes "0AFF".
                new Disk(folder).SaveConnection(new Connection { key = BitConverter.ToString(paired).Replace("-", ""), auto = true, mode = "wifi", device = "6f1c2d4e-8a3b-4c5d-9e7f-1a2b3c4d5e6f" });
                phone.RenewKey();
                using (var form = new Dashboard(new Disk(folder)))
                {
                    form.Show();
                    // Posts made through this thread's context then reach the form through
                    // BeginInvoke rather than through Mono's own context.
                    SynchronizationContext.SetSynchronizationContext(new FormContext(form));
                    // The first automatic sync starts about two seconds after the window opens.
                    for (DateTime until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until && !ProgramTests.All(form).Any(c => c.Text.StartsWith("Журнал получен")); Thread.Sleep(50))
                        Application.DoEvents();
                    form.Close();
                }
                // After a restart the key on disk is the renewed one, and the phone takes it.
                byte[] saved = Link.Key(new Disk(folder).LoadConnection().key);
                // The keys differ because the sync received the renewed key through the callback
                // and it was stored in the folder.
                Assert.NotEqual(paired, saved);
                Assert.Equal(File.ReadAllBytes(ProgramTests.Sample), Link.Wifi(Discovery.Find(saved, CancellationToken.None), saved, CancellationToken.None, null, k => { }));
            }
        }

        [Fact]
        public void WrongCodeIsRefusedWithThePhonesReason()
        {
            using (var phone = new Phone())
            {
                // One more than the code, with 9999 wrapping to 0000, so it always differs from
                // the right code.
                string wrong = ((int.Parse(phone.Code) + 1) % 10000).ToString("D4");
                IPEndPoint found = Discovery.Find(null, CancellationToken.None);
                var refused = Assert.Throws<IOException>(() => Link.Wifi(found, null, CancellationToken.None, wrong, k => { }));
                Assert.Equal("Код неверный, истёк или уже использован.", refused.Message);
            }
        }

        [Fact]
        public void NoPhoneAnswering()
        {
            Assert.Throws<PhoneNotFoundException>(() => Discovery.Find(null, CancellationToken.None));
        }

        [Fact]
        public void CodeMustBeFourDigits()
        {
            PairingClient.Validate("0429");
            Assert.Throws<ArgumentException>(() => PairingClient.Validate("12a4"));
            Assert.Throws<ArgumentException>(() => PairingClient.Validate("123"));
        }

        [Fact]
        public void BluetoothEndPointIsSockaddrBth()
        {
            var address = new BluetoothEndPoint(0x001122334455, new Guid("00001101-0000-1000-8000-00805F9B34FB")).Serialize();
            // Expected: family 32 as two bytes, then the address low byte first and padded to
            // eight bytes, then the GUID in Guid.ToByteArray order, then a four-byte zero port, 30
            // bytes in all.
            Assert.Equal(new byte[] { 32, 0, 0x55, 0x44, 0x33, 0x22, 0x11, 0, 0, 0, 0x01, 0x11, 0, 0, 0, 0, 0, 0x10, 0x80, 0, 0, 0x80, 0x5F, 0x9B, 0x34, 0xFB, 0, 0, 0, 0 },
                Enumerable.Range(0, address.Size).Select(i => address[i]));
        }
    }
}
