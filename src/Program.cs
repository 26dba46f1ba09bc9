/*
 * Chooses a start mode from the arguments: apply an update for a parent process id, preview a
 * journal file into a folder, or run the dashboard as a single instance.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
namespace MaestroPressure {
	internal static class Program {
		[STAThread] static int Main(string[] args) {
			int parentId;
			// The update mode returns before the visual-style setup below, and the process exit
			// code is whatever Apply returns.
			if (args.Length == 2 && args[0] == "--apply-update" && int.TryParse(args[1], out parentId)) return ReleaseUpdates.Apply(parentId);
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			if (args.Length == 3 && args[0] == "--preview") {
				using (Dashboard form = new Dashboard(new Disk(Path.Combine(args[2], "preview-storage")), Journal.Parse(File.ReadAllBytes(args[1])))) form.Preview(args[2]);
				return 0;
			}
			// The named mutex allows one interactive instance; a second launch sees created false
			// and exits with 0.
			bool created; using (new Mutex(true, ReleaseUpdates.InstanceName, out created)) {
				if (!created) { MessageBox.Show("Приложение уже открыто.", "pressure"); return 0; }
				// The staged update is passed on only after Application.Run returns, when the form
				// closes; any exception here exits with 1.
				try { string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MaestroPressure"); using (Dashboard form = new Dashboard(new Disk(path), null)) { Application.Run(form); ReleaseUpdates.ApplyAfterExit(form.StagedUpdate); } return 0; } catch (Exception ex) { MessageBox.Show("Не удалось открыть журнал. " + ex.Message, "pressure"); return 1; }
			}
		}
	}
}
