/*
 * Polls a game process every half second and kills it once its main window has stayed missing for
 * a grace period. WatchAsync passes the stopwatch time and the result of HasGameWindow to one
 * ExitState, and ExitState.Tick decides when the window's absence counts as the game exiting. A
 * window must be seen at least once before its absence is timed. HasGameWindow walks the top-level
 * windows through user32 and matches them on owning process id, visibility, size and a class or
 * title prefix.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalvaDor.Services
{
    /// <summary>Monitors the game (PB) process and shuts it down once its main
    /// window has been closed.</summary>
    public static class GameLifetime
    {
        public sealed class ExitState
        {
            /// <summary>
            /// Worked example: the window goes missing at 1000 ms, so Tick returns false at 8999 ms
            /// and true from 9000 ms on.
            /// </summary>
            private const long GraceMs = 8000;

            /// <summary>
            /// This is null while the window is visible or before it has ever been seen; otherwise
            /// it holds the poll time of the first miss.
            /// </summary>
            private long? hiddenSince;

            public bool Seen { get; private set; }

            /// <summary>Called every poll. Returns true only when the main window
            /// was seen before and has been unreachable for GraceMs — i.e. the
            /// game was actually closed, not merely minimized/occluded.</summary>
            public bool Tick(long now, bool visible)
            {
                if (visible)
                {
                    Seen = true;
                    hiddenSince = null;
                }
                else if (Seen && hiddenSince == null)
                {
                    hiddenSince = now;
                }
                // Once this is true it stays true until a visible poll resets hiddenSince.
                return hiddenSince != null && now - hiddenSince.Value >= GraceMs;
            }
        }

        /// <summary>
        /// Non-minimized windows with a client area smaller than these sizes are skipped, so small
        /// secondary windows of the same process do not count.
        /// </summary>
        private const int MinVisibleClientWidthPx = 320;
        private const int MinVisibleClientHeightPx = 200;

        public static bool HasGameWindow(int pid)
        {
            bool found = false;
            // The callback returns true to keep enumerating and false to stop at the first match.
            EnumWindows((w, _) =>
            {
                GetWindowThreadProcessId(w, out uint p);
                if (p != pid || !IsWindowVisible(w)) return true;

                var cls = new StringBuilder(256);
                var title = new StringBuilder(256);
                GetClassName(w, cls, cls.Capacity);
                GetWindowText(w, title, title.Capacity);

                // A minimized game is still the same process. Treating minimize
                // as exit kills the bot while the user is alt-tabbing away.
                if (!IsIconic(w))
                {
                    // A failed GetClientRect also rejects the window.
                    if (!GetClientRect(w, out var rc) || rc.Right - rc.Left < MinVisibleClientWidthPx || rc.Bottom - rc.Top < MinVisibleClientHeightPx)
                        return true;
                }

                if (cls.ToString().StartsWith("PrismataGDI", StringComparison.OrdinalIgnoreCase)
                 || title.ToString().StartsWith("Prismata", StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        public static async Task WatchAsync(Process game, Action<string> log, CancellationToken ct)
        {
            var state = new ExitState();
            var sw = Stopwatch.StartNew();
            while (!game.HasExited && !ct.IsCancellationRequested)
            {
                // The previous Seen value is captured so the attach message is logged only on the
                // first visible poll.
                bool wasSeen = state.Seen;
                if (state.Tick(sw.ElapsedMilliseconds, HasGameWindow(game.Id)))
                {
                    log(Strings.MonExitShutdown);
                    game.Kill();
                    // On cancellation, this call and the Task.Delay below throw
                    // OperationCanceledException rather than ending the loop normally.
                    await game.WaitForExitAsync(ct);
                    break;
                }
                if (!wasSeen && state.Seen)
                    log(Strings.MonGameAttached);
                await Task.Delay(500, ct);
            }
        }

        private delegate bool WindowEnumProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")] private static extern bool EnumWindows(WindowEnumProc e, IntPtr l);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out WindowRect r);
        /// <summary>
        /// The field order matches the Win32 RECT layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct WindowRect { public int Left, Top, Right, Bottom; }
    }
}
