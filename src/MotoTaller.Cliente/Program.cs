/*
 * Runs either a one-off update job or the normal desktop startup. An `--apply-update` call runs
 * `DesktopUpdate.ApplyJob` and exits. Otherwise a splash screen is shown,
 * `WorkshopBackups.TryApplyPending` is called, and `MainWindow` is built but kept invisible. An 80
 * ms timer and the window's `Ready` and `StartupFailed` events all feed `ApplyProgress`. That
 * function animates the splash for at least 10 seconds and reveals the main window only after one
 * of those events has fired.
 */
using System.Diagnostics;

namespace MotoTaller.Cliente;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // With exactly two arguments and the first one `--apply-update`, the process only runs the
        // job named by the second argument and exits with its return code, so no splash or window
        // is created.
        if (args.Length == 2 && args[0] == "--apply-update") { Environment.ExitCode = DesktopUpdate.ApplyJob(args[1]); return; }
        var splash = new SplashForm();
        try
        {
            var elapsed = Stopwatch.StartNew();
            splash.Show();
            Application.DoEvents();
            splash.SetProgress(12, "Verificando respaldo y configuración…");
            WorkshopBackups.TryApplyPending();
            splash.SetProgress(35, "Abriendo base de datos local…");
            MainWindow main;
            // If the constructor fails, the splash is closed and the error shown before returning,
            // so `Application.Run` is never reached.
            try { main = new MainWindow(); }
            catch (Exception exception)
            {
                splash.Close();
                MessageBox.Show("No se pudo iniciar MotoTaller Cliente: " + exception.Message, "Error al iniciar", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The window is run at zero opacity so the splash stays the visible form until the
            // reveal timer sets it back to 1.
            main.Opacity = 0;
            bool ready = false, failed = false;
            using var timer = new System.Windows.Forms.Timer { Interval = 80 };

            void ApplyProgress()
            {
                if (main.IsDisposed || splash.IsDisposed) return;
                bool floorReached = elapsed.ElapsedMilliseconds >= 10_000;
                // The 10-second floor is mapped onto 0–91 using long arithmetic. For example,
                // 5,000 ms gives 5000*91/10000 = 45, so the splash shows 45 with the "Cargando"
                // text because 45 < 55; values under 35 are raised to 35.
                int animated = Math.Min(91, (int)(elapsed.ElapsedMilliseconds * 91 / 10_000));
                if (!floorReached)
                {
                    string msg = ready ? "Preparación terminada. Iniciando panel…" : (animated < 55 ? "Cargando módulos y configuración…" : "Preparando la interfaz del taller…");
                    splash.SetProgress(Math.Max(35, animated), msg);
                    return;
                }
                // Past the floor with neither event raised, the bar holds at 94 and the timer
                // keeps ticking until `Ready` or `StartupFailed` arrives.
                if (!ready && !failed) { splash.SetProgress(94, "Esperando a que termine de cargar la interfaz…"); return; }

                timer.Stop();
                splash.Complete();
                // The reveal waits 450 ms after `splash.Complete`; the timer stops and disposes
                // itself on its first tick.
                var reveal = new System.Windows.Forms.Timer { Interval = 450 };
                reveal.Tick += (_, _) =>
                {
                    reveal.Stop(); reveal.Dispose();
                    if (main.IsDisposed) return;
                    splash.Hide(); main.Opacity = 1; main.Activate();
                };
                reveal.Start();
            }

            // Both events call `ApplyProgress` at once rather than waiting for the next tick, and
            // a startup failure reveals the window just as readiness does.
            main.Ready += () => { ready = true; ApplyProgress(); };
            main.StartupFailed += () => { failed = true; ApplyProgress(); };
            main.FormClosed += (_, _) => timer.Stop();
            splash.SetProgress(40, "Preparando usuarios, red e interfaz…");
            timer.Tick += (_, _) => ApplyProgress();
            timer.Start();
            Application.Run(main);
            if (!splash.IsDisposed) splash.Close();
        }
        finally { splash?.Dispose(); }
    }
}
