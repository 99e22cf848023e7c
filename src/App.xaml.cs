/*
 * Startup either runs a worker mode and exits, or keeps a single launcher running through a named
 * mutex. A second launcher signals a named event and exits, and the running instance answers by
 * showing and activating its window. The first instance sweeps old copies, installs a crash
 * handler, loads config, creates the window and then registers a thread-pool wait on that event.
 * OnExit undoes the wait, the event and the mutex.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Localization;
using RalvaDor.Services;
namespace RalvaDor
{
    public partial class App : Application
    {
        private System.Threading.Mutex? _single;
        private System.Threading.EventWaitHandle? _activate;
        private System.Threading.RegisteredWaitHandle? _activationWait;

        protected override async void OnStartup(StartupEventArgs e)
        {
            // When the first argument matches, the process runs only the worker, takes no
            // single-instance lock and exits with the worker's code.
            if (e.Args.FirstOrDefault() == StringTable.cP())
            {
                var code = await MusicCoverWorker.RunAsync(e.Args);
                Shutdown(code);
                return;
            }

            _single = new System.Threading.Mutex(false, StringTable.dd());
            bool haveLock;
            // Waits up to four seconds so a launcher that is still closing can release the lock;
            // false means another instance still holds it.
            try { haveLock = _single.WaitOne(TimeSpan.FromSeconds(4)); }
            catch (System.Threading.AbandonedMutexException) { haveLock = true; } // prior run died holding it
            if (!haveLock)                                 // launcher already running → raise it, exit
            {
                try
                {
                    // This throws if the running instance has not yet created the event, which
                    // happens only after its config loads, so the message box is shown instead.
                    using var ev = System.Threading.EventWaitHandle.OpenExisting(StringTable.dE());
                    ev.Set();
                }
                catch { MessageBox.Show(StringTable.de(), StringTable.GetString28(), MessageBoxButton.OK, MessageBoxImage.Information); }
                Shutdown();
                return;
            }
            SelfUpdate.CleanupOld();                       // sweep replaced launcher copies
            DispatcherUnhandledException += (_, e) =>
            {
                WriteCrash(e.Exception);
                MessageBox.Show(StringTable.dD() + e.Exception.Message,
                                StringTable.GetString28(), MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the app running after a UI-thread crash.
                e.Handled = true;
            };
            base.OnStartup(e);
            LauncherConfig cfg;
            try { cfg = LauncherConfig.LoadLocal(); }     // show the error rather than exiting silently
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.dF() + ex.Message,
                    StringTable.GetString28(), MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 2 marks a config load failure.
                Shutdown(2);
                return;
            }
            var win = new MainWindow(cfg);
            MainWindow = win;
            _activate = new System.Threading.EventWaitHandle(
                false, System.Threading.EventResetMode.AutoReset, StringTable.dE());
            // A timeout of -1 never expires, and false keeps the wait registered, so each Set on
            // the auto-reset event fires one callback. The callback runs on a pool thread, hence
            // BeginInvoke to reach the window.
            _activationWait = System.Threading.ThreadPool.RegisterWaitForSingleObject(
                _activate, (_, _) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    win.Show();                                // window may have been hidden at startup
                    if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
                    win.Activate();
                })), null, -1, false);
            win.Show();
            // Started minimized: the window is created, then hidden.
            if (e.Args.Contains(StringTable.df()))
                win.Hide();
        }

        public static void WriteCrash(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Settings.LogsDir);
                var path = Path.Combine(Settings.LogsDir, StringTable.GetString17());
                // Appends, so earlier crash entries stay in the file.
                File.AppendAllText(path, $"{StringTable.GetString18()}{DateTime.Now.ToString(StringTable.GetString19())}{StringTable.GetString20()}{ex}{StringTable.GetString21()}");
            }
            catch { /* logging must never throw */ }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Unregistering first stops the pool wait before its event handle is disposed.
            _activationWait?.Unregister(null);
            _activate?.Dispose();
            // ReleaseMutex throws when this thread does not own the mutex, as after a failed wait;
            // the catch ignores that.
            try { _single?.ReleaseMutex(); } catch { }
            _single?.Dispose();
            base.OnExit(e);
        }
    }
}
