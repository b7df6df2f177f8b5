/*
 * Entry point: it refuses a second instance through a named mutex, then creates the form, starts
 * the listener and runs the message loop. Detected sensors are forwarded to the form, and an
 * unhandled UI-thread exception is shown and ends the app.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace SearchKPWL {
	static class Program {
		static private SearchKPWL form;
        static private Listener listener;

		[STAThread]
		static void Main() {
          	//二重起動を防止
            Mutex mutex = new Mutex(false, "WLFinder");

            // A timeout of 0 returns at once; false means another process holds the mutex.
            if (!mutex.WaitOne(0, false)) {
                MessageBox.Show("既に起動しています。", "WLファインダー",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return; //終了
            }


			Application.EnableVisualStyles();
			// The form is made here, after EnableVisualStyles, so its controls get the visual styles.
			form = new SearchKPWL();
			Application.ThreadException += new ThreadExceptionEventHandler(OnThreadException);
			listener = new Listener();
			listener.SmartSensorDetected += OnSensorDetected;
			listener.Start();
			Application.Run(form);
			// Keeps the mutex referenced until the form closes, so it is not collected and
			// released while the app runs.
			GC.KeepAlive(mutex);
		}

		/// <summary>
		/// Called on the receive thread.
		/// </summary>
		static public void OnSensorDetected(object sender, SmartSensorEventArgs e) {
			form.AddSensor(e.Sensor);
		}

		static public void OnThreadException(object sender, ThreadExceptionEventArgs e) {
			System.Diagnostics.Trace.WriteLine(e.Exception);
			MessageBox.Show(string.Format("未処理のエラーが発生しました。{0}{1}",
				System.Environment.NewLine, e.Exception));
			Application.Exit();
		}
	}
}
