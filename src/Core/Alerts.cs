using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Resources;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace FrameLift.Core
{
    // End-of-batch sound and notification, and putting the PC to sleep.
    public static class Alerts
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the code this call left when it returns
        /// false.
        /// </summary>
        [DllImport("powrprof.dll", SetLastError = true)]
        static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        // Sleep right now. Throws when Windows refuses.
        public static void Sleep()
        {
            if (!SetSuspendState(false, false, false))
                throw new InvalidOperationException("Windows said no (error " + Marshal.GetLastWin32Error() + ").");
        }

        // A tray balloon stands in for a toast notification.
        // A finished job plays the Windows Notify sound, for a batch that ended unattended.
        public static void Done(int done, int total, string took, string after, Action clicked)
        {
            try   // the sound first, and on its own, so a missing notification can't silence it
            {
                var wav = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Media\Windows Notify System Generic.wav");
                if (File.Exists(wav)) new System.Media.SoundPlayer(wav).Play();
                else System.Media.SystemSounds.Asterisk.Play();
            }
            catch (Exception ex) { Log.Error("Done sound", ex); }

            try
            {
                // For example, done 3 and total 5 gives "3 of 5 clips boosted". Done 0 of total 0
                // counts as all done.
                var title = done == total ? (done == 1 ? "Your clip is lifted ✓" : done + " clips lifted ✓")
                                          : done + " of " + total + " clips boosted";
                var text  = done == total ? "Done in " + took + ". They're in your FrameLift folder."
                                          : "Open FrameLift to see what went wrong with the others.";
                // Only these exact lower-case strings add a line. Any other value, null included,
                // adds nothing.
                if (after == "sleep")    text += " Your PC goes to sleep in 60 seconds: open FrameLift to cancel.";
                if (after == "shutdown") text += " Your PC shuts down in 60 seconds: open FrameLift to cancel.";

                // The icon has to be visible before ShowBalloonTip, or no balloon appears.
                var icon = new WinForms.NotifyIcon { Icon = AppIcon(), Text = "FrameLift", Visible = true };
                icon.BalloonTipClicked += (o, e) => clicked?.Invoke();
                icon.Click += (o, e) => clicked?.Invoke();
                icon.ShowBalloonTip(10000, title, text, WinForms.ToolTipIcon.None);

                // The tray icon is removed after 20 seconds.
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                // The timer ticks on the calling thread's dispatcher, so Done must run on the UI
                // thread or the icon stays. Stopping first makes the tick run once.
                t.Tick += (o, e) => { t.Stop(); icon.Visible = false; icon.Dispose(); };
                t.Start();
            }
            catch (Exception ex) { Log.Error("Done notification", ex); }
        }

        static System.Drawing.Icon AppIcon()
        {
            try
            {
                if (Application.GetResourceStream(new Uri("pack://application:,,,/Assets/FrameLift.ico")) is StreamResourceInfo s)
                    using (s.Stream) return new System.Drawing.Icon(s.Stream, WinForms.SystemInformation.SmallIconSize);
            }
            catch { }
            // Reached when the resource is missing or unreadable, so the tray icon still gets an
            // image.
            return System.Drawing.SystemIcons.Application;
        }
    }

    // The stills of a before/after video (PNG files) and the sizes that place them.
    public sealed class CompareArt
    {
        public string Before, After, Handle, Mark;
        public int HandleWidth, LabelPad, LabelTop, MarkLeft, MarkBottom;
    }
}
