/*
 * Starts the desktop app. When launched with a single installer argument it runs that setup and
 * exits with a code instead of showing a window. Otherwise it may first gate the main window
 * behind a test or beta license dialog. In beta builds the dialog always appears, and a timer then
 * keeps revalidating the key and shuts the app down if validation is rejected or cannot complete.
 */
using System.IO;
using System.Windows;
using Velopack;
using WpfApplication = System.Windows.Application;
using QuariVik.Core;

namespace QuariVik.Desktop;

public partial class App : WpfApplication
{
    /// <summary>
    /// Runs on the UI thread through a DispatcherTimer, so the tick handler can close windows
    /// directly; without a main window nothing is monitored.
    /// </summary>
    private void MonitorBetaActivation(TestLicenseClient client, TestLicenseState state)
    {
        if (MainWindow is not { } window) return;

        var timer = new System.Windows.Threading.DispatcherTimer();
        // Set once the user closes the main window, so a validation that finishes afterwards
        // neither reschedules nor shows a message.
        var closed = false;
        window.Closed += (_, _) =>
        {
            closed = true;
            timer.Stop();
        };
        timer.Tick += async (_, _) =>
        {
            // Stopped before awaiting so a slow validation cannot overlap the next tick; Schedule
            // restarts it only after success.
            timer.Stop();
            try
            {
                await client.ValidateAsync(state);
                if (!closed) Schedule();
            }
            catch (TestLicenseRejectedException)
            {
                if (closed) return;
                // Switched before closing the window so that closing it does not end the app
                // before the message box appears; Shutdown below ends it explicitly.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                window.Close();
                System.Windows.MessageBox.Show("This beta key is no longer active. Contact QuariVik support if you think this is a mistake.",
                    "QuariVik - Beta access", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                Shutdown();
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException)
            {
                if (closed) return;
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                window.Close();
                System.Windows.MessageBox.Show("QuariVik couldn’t verify your beta key. Check your internet connection and reopen the app.",
                    "QuariVik - Beta access", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                Shutdown();
            }
        };
        Schedule();
        return;

        void Schedule()
        {
            // A null remaining time becomes 0 and is clamped up to 1 ms, so validation reruns
            // almost at once; large values are capped at five minutes, e.g. 900000 becomes 300000.
            timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(client.RemainingMilliseconds ?? 0, 1, 300_000));
            timer.Start();
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        base.OnStartup(e);
        if (e.Args is ["--setup-quarivik-virtual-cable"])
        {
            try { Shutdown(await VirtualCable.SetupAsync()); }
            catch (Exception exception) { MessageBox.Show(exception.Message, "Setup Virtual Cable", MessageBoxButton.OK, MessageBoxImage.Error); Shutdown(1); }
            return;
        }
        var installTap = e.Args is [TapSetup.InstallArgument];
        if (installTap || e.Args is [BroadcastDriverSetup.InstallArgument])
        {
            var title = installTap ? "QuariVik ASIO tap setup" : "QuariVik Broadcast setup";
            // The tap installer exits with 0 on success; the broadcast installer exits with 3010
            // when its Install returns true and 0 otherwise. Any failure shows the message and
            // exits with 1.
            try { if (installTap) TapSetup.Install(); Shutdown(!installTap && BroadcastDriverSetup.Install() ? 3010 : 0); }
            catch (Exception exception) { MessageBox.Show(exception.Message, title, MessageBoxButton.OK, MessageBoxImage.Error); Shutdown(1); }
            return;
        }
        var beta = BuildEdition.IsBeta;
        var openLicense = e.Args.Contains(beta ? "--manage-beta-license" : "--manage-test-license", StringComparer.OrdinalIgnoreCase);
        TestLicenseWindow? activation = null;
        if (beta || openLicense || e.Args.Contains("--test-license", StringComparer.OrdinalIgnoreCase))
        {
            var kind = beta ? "Beta" : "Test";
            // Named per Windows user, so a second launch by the same user finds the mutex held and
            // backs out instead of opening another activation window.
            using var mutex = new System.Threading.Mutex(true,
                $@"Local\QuariVik{kind}License-" + Environment.UserName, out var owned);
            if (!owned)
            {
                MessageBox.Show("Close the other activation window and try again.", "QuariVik");
                Shutdown();
                return;
            }
            // Explicit shutdown keeps the app alive when the activation dialog closes, since no
            // main window exists yet.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            activation = new TestLicenseWindow(openLicense, beta);
            try
            {
                if (activation.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
            }
            finally { mutex.ReleaseMutex(); }
        }

        var demo = !beta && e.Args.Contains("--demo", StringComparer.OrdinalIgnoreCase);
        MainWindow = new MainWindow(demo);
        if (beta) MainWindow.Title = "QuariVik - Beta";
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
        // In beta builds activation is always set, because the license branch above always runs.
        if (beta && activation is not null) MonitorBetaActivation(activation.Client, activation.ActiveState!);
    }
}
