/*
 * Main either runs a headless self-test and ends the process with exit code 0 or 2, or starts the
 * WPF application. In normal start-up, a licence check and then a trial check decide whether the
 * main window opens at all. The shutdown mode stays explicit while any activation dialog or error
 * box is shown, and changes to main-window close only once the gate is passed.
 */
using System;
using System.Linq;
using System.Windows;

namespace MelriLia.Optotipo
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // The flag may appear anywhere in args, and this branch never creates a window.
            if (args != null && args.Any(value => value == "--self-test"))
            {
                var settingsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuracoes.xml");
                var settings = AppSettings.Load(settingsPath);
                // Full paths are compared case-insensitively, so this check passes only when the
                // shared settings path resolves to configuracoes.xml in the base directory.
                var sharedSettingsUsed = string.Equals(System.IO.Path.GetFullPath(SharedPaths.SettingsPath), System.IO.Path.GetFullPath(settingsPath), StringComparison.OrdinalIgnoreCase);
                var distanceMm = 45000.0;
                // π/2160 rad is 1/12 degree, or 5 arcminutes.
                var theta = Math.PI / 2160.0;
                // The chord at 45 m is 2·45000·tan(θ/2) ≈ 45000·0.0014544 ≈ 65.45 mm, which the
                // check below expects within 0.02.
                var width45 = 2.0 * distanceMm * Math.Tan(theta / 2.0);
                var fontPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Optician-Sans.ttf");
                var logoExists = false;
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MelriLia.Optotipo.logoinicial.png"))
                {
                    logoExists = stream != null && stream.Length > 0;
                }

                // A GUID in "N" format makes the temporary file name unique, so concurrent runs do
                // not overwrite each other's file.
                var roundtripPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ac-optotipo-settings-" + Guid.NewGuid().ToString("N") + ".xml");
                var roundtrip = false;
                try
                {
                    var saveSettings = new AppSettings
                    {
                        DistanceMm = 5000.0,
                        HorizontalPxPerMm = 5.12,
                        VerticalPxPerMm = 5.13,
                        Language = "en-US"
                    };

                    saveSettings.Save(roundtripPath);
                    var loaded = AppSettings.Load(roundtripPath);
                    // Each value is compared within a tolerance rather than exactly, because
                    // doubles are written to XML and read back.
                    roundtrip = Math.Abs(loaded.DistanceMm - 5000.0) < 0.01
                                && Math.Abs(loaded.HorizontalPxPerMm - 5.12) < 0.001
                                && Math.Abs(loaded.VerticalPxPerMm - 5.13) < 0.001
                                && loaded.Language == "en-US";
                }
                finally
                {
                    // Runs even when Save or Load throws, so no temporary file is left behind, and
                    // the exception still propagates.
                    if (System.IO.File.Exists(roundtripPath))
                    {
                        System.IO.File.Delete(roundtripPath);
                    }
                }
                // A Snellen denominator is 20·10^logMAR, so −0.3 gives 20·0.501 ≈ 10.02.
                var smallestLogMarDenominator = 20.0 * Math.Pow(10.0, -30.0 / 100.0);

                // Every check must hold, and any single failure yields exit code 2.
                var ok = settings.HorizontalPxPerMm > 0 && settings.VerticalPxPerMm > 0
                         && Math.Abs(width45 - 65.45) < 0.02
                         && System.IO.File.Exists(fontPath)
                         && logoExists
                         && sharedSettingsUsed
                         && roundtrip
                         && Math.Abs(smallestLogMarDenominator - 10.02) < 0.01;
                Environment.Exit(ok ? 0 : 2);
                return;
            }

            // OnExplicitShutdown stops the application from ending when the activation dialog
            // closes before any main window exists.
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            if (!LicenseService.IsActivated())
            {
                if (TrialService.ShouldShowActivation())
                {
                    var activation = new ActivationWindow();
                    // ShowDialog returns bool?, so both false and null count as a cancelled
                    // activation.
                    if (activation.ShowDialog() != true)
                    {
                        application.Shutdown();
                        return;
                    }
                }
                else if (!TrialService.TryConsumeRun(out var trialRunsUsed, out var message))
                {
                    // The message comes from TryConsumeRun and is shown before shutting down,
                    // without opening the main window.
                    MessageBox.Show(message, "MelriLia", MessageBoxButton.OK, MessageBoxImage.Error);
                    application.Shutdown();
                    return;
                }
            }

            // From this point on, closing MainWindow ends the application.
            application.ShutdownMode = ShutdownMode.OnMainWindowClose;
            application.Run(new MainWindow());
        }
    }
}
