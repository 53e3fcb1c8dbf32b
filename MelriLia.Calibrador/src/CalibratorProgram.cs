/*
 * Checks the license before showing the calibration window: an unactivated copy must either pass
 * the activation dialog or use up a trial run, and a refusal shuts down before any main window
 * opens.
 */
using System;
using System.Windows;

namespace MelriLia.Optotipo
{
    internal static class CalibratorProgram
    {
        [STAThread]
        public static void Main()
        {
            // Without explicit shutdown, closing the activation dialog as the only open window
            // would shut the application down before Run is reached.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            if (!LicenseService.IsActivated())
            {
                if (TrialService.ShouldShowActivation())
                {
                    var activation = new ActivationWindow();
                    var ok = activation.ShowDialog();
                    if (ok != true)
                    {
                        app.Shutdown();
                        return;
                    }
                }
                else
                {
                    int left;
                    string message;
                    if (!TrialService.TryConsumeRun(out left, out message))
                    {
                        MessageBox.Show(message, "MelriLia", MessageBoxButton.OK, MessageBoxImage.Error);
                        app.Shutdown();
                        return;
                    }
                }
            }

            // Switched only after the gate, so closing the calibration window now ends the
            // process.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.Run(new CalibrationWindow());
        }
    }
}
