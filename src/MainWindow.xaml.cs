/*
 * Runs as a hidden tray application that dims the non-primary displays the mouse pointer is not on
 * and restores their brightness when it shuts down. Startup pairs WMI monitors with screen bounds,
 * records each monitor's starting brightness, dims the other non-primary displays, then installs a
 * global low-level mouse hook. When the pointer crosses onto another display, the hook queues dim
 * and restore steps on a single BackgroundWorker, which changes brightness through WMI off the
 * hook thread. A named mutex lets only one instance start, and Destroy removes the hook and the
 * tray icon and undoes the dimming.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Management;
using System.Threading;

namespace activemonitor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static field keeps the hook delegate reachable, since native code calls it through a
        /// pointer that the garbage collector does not track.
        /// </summary>
        static Win32MouseHook.LowLevelMouseProc _proc;

        private System.IntPtr _hook;
        private NotifyIcon _notify;
        private class DisplayInfo
        {
            public bool primary;
            public System.Drawing.Rectangle rect;
            public int brightness;
        }
        /// <summary>
        /// Keyed by WMI instance name; holds each display's bounds, primary flag and the brightness
        /// read at startup, which OnCurrent and Destroy restore; Destroy sets it to null.
        /// </summary>
        private Dictionary<string, DisplayInfo> _info = new Dictionary<string, DisplayInfo>();
        /// <summary>
        /// Instance name of the display the pointer was last found on; empty until the pointer is
        /// seen on a known display.
        /// </summary>
        string _current = "";
        /// <summary>
        /// Display the worker dims, copied from _current before _current moves on so the worker can
        /// read both the old and new display.
        /// </summary>
        string _previous = "";
        /// <summary>
        /// One worker runs all brightness changes in turn; MouseProc starts a run only while it is
        /// idle.
        /// </summary>
        BackgroundWorker _worker = new BackgroundWorker();
        ManualResetEvent _end_event = new ManualResetEvent(false);
        Mutex _mutex = new Mutex(false, "ActiveMonitor");

        public MainWindow()
        {
            // WaitOne with a zero timeout returns false at once if another process holds the named
            // mutex, so a second instance closes instead of installing a second hook.
            if (!_mutex.WaitOne(0, false))
            {
                Close();
                return;
            }
            InitializeComponent();
            Initialize();
        }

        private void Initialize()
        {
            Visibility = System.Windows.Visibility.Hidden;
            ShowInTaskbar = false;

            _notify = new NotifyIcon();
            _notify.Text = "Active Monitor";
            _notify.Icon = activemonitor.Properties.Resources.icon;
            _notify.Visible = true;
            var menu = new ContextMenuStrip();
            {
                var item = new ToolStripMenuItem();
                item.Text = "About";
                menu.Items.Add(item);
                item.Click += new EventHandler(OnAbout);
            }
            {
                var item = new ToolStripMenuItem();
                item.Text = "Close";
                menu.Items.Add(item);
                item.Click += new EventHandler(OnClose);
            }
            _notify.ContextMenuStrip = menu;

            // Must run before the bounds loop and the hook, both of which read _info.
            MakeInfo();

            var pointer = System.Windows.Forms.Cursor.Position;
            foreach (var d in _info)
            {
                // Both edges are inclusive, so for screens at X 0–1920 and 1920–3840 a pointer at
                // x = 1920 matches both and the display enumerated later becomes current.
                if (pointer.X >= d.Value.rect.X && pointer.X <= (d.Value.rect.X + d.Value.rect.Width)
                    && pointer.Y >= d.Value.rect.Y && pointer.Y <= (d.Value.rect.Y + d.Value.rect.Height))
                {
                    _current = d.Key;
                }
                else if (d.Value.primary != true)
                {
                    // Displays away from the pointer drop to 0 unless primary; the primary
                    // display's brightness is never changed.
                    SetBrightness(d.Key, 0);
                }
            }

            _proc = new Win32MouseHook.LowLevelMouseProc(MouseProc);
            // Thread id 0 installs a desktop-wide low-level hook; Windows calls MouseProc on this
            // thread, so its message loop must keep running for pointer moves to arrive.
            _hook = Win32MouseHook.SetWindowsHookEx(Win32MouseHook.WH_MOUSE_LL, _proc, System.Runtime.InteropServices.Marshal.GetHINSTANCE(typeof(MainWindow).Module), 0);

            // Also calls Destroy when the user logs off or shuts down, so the hook is removed and
            // brightness restored then too.
            System.Windows.Application.Current.SessionEnding += new SessionEndingCancelEventHandler((sender, e) => {
                Destroy();
            });
        }

        /// <summary>
        /// Each part is cleared after release, so a second call, such as from both SessionEnding
        /// and Window_Closing, does nothing; brightness goes back to the values MakeInfo recorded.
        /// </summary>
        private void Destroy()
        {
            if (_notify != null)
            {
                _notify.Dispose();
                _notify = null;
            }

            if (_hook != System.IntPtr.Zero)
            {
                Win32MouseHook.UnhookWindowsHookEx(_hook);
                _hook = System.IntPtr.Zero;
            }

            if (_info != null)
            {
                foreach (var d in _info)
                {
                    SetBrightness(d.Key, d.Value.brightness);
                }
                _info = null;
            }
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            Destroy();
        }

        private void MakeInfo()
        {
            // Display bounds are paired with WMI monitors by enumeration position, assuming both
            // lists come back in the same order; WMI monitors beyond the screens are left out.
            var scope = new ManagementScope("\\\\.\\root\\wmi");
            var query = new SelectQuery("WmiMonitorID");
            var search = new ManagementObjectSearcher(scope, query);
            if (search == null)
            {
                return;
            }

            var searchResults = search.Get();
            if (searchResults == null)
            {
                search.Dispose();
                return;
            }

            var  screens = Screen.AllScreens;

            int index = 0;
            foreach (ManagementObject m in searchResults)
            {
                if (index >= screens.Length)
                {
                    break;
                }
                // Add throws if two monitors report the same InstanceName; each GetBrightness call
                // runs its own WMI query.
                _info.Add(m["InstanceName"] as string, new DisplayInfo()
                {
                    primary = screens[index].Primary,
                    brightness = GetBrightness(m["InstanceName"] as string),
                    rect = screens[index].Bounds
                });
                ++index;
            }

            searchResults.Dispose();
            search.Dispose();
        }

        /// <summary>
        /// Scans every WmiMonitorBrightness instance for the matching name and returns 0 when none
        /// matches, as for a display that exposes no brightness through WMI.
        /// </summary>
        int GetBrightness(string id)
        {
            int value = 0;

            var scope = new ManagementScope("\\\\.\\root\\wmi");
            var query = new SelectQuery("WmiMonitorBrightness");
            var search = new ManagementObjectSearcher(scope, query);
            var result = search.Get();
            foreach (ManagementObject m in result)
            {
                if (id == m["InstanceName"] as string)
                {
                    // The property arrives boxed as a byte, so it must be unboxed as byte before
                    // widening to int.
                    value = (byte)m["CurrentBrightness"];
                    break;
                }
            }

            result.Dispose();
            search.Dispose();

            return value;
        }

        /// <summary>
        /// Finds the WmiMonitorBrightnessMethods instance with this name and invokes
        /// WmiSetBrightness on it with the new level as second argument; an unknown name changes
        /// nothing.
        /// </summary>
        void SetBrightness(string id, int brightness)
        {
            var scope = new ManagementScope("\\\\.\\root\\wmi");
            var query = new SelectQuery("WmiMonitorBrightnessMethods");
            var search = new ManagementObjectSearcher(scope, query);
            var result = search.Get();

            foreach (ManagementObject m in result)
            {
                if (id == m["InstanceName"] as string)
                {
                    m.InvokeMethod("WmiSetBrightness", new object[] { 5, brightness });
                    break;
                }
            }

            result.Dispose();
            search.Dispose();
        }

        /// <summary>
        /// Only HC_ACTION mouse-move messages are examined; every call, handled or not, is passed
        /// on to the next hook.
        /// </summary>
        IntPtr MouseProc(Int32 nCode, IntPtr wParam, ref Win32MouseHook.MSLLHOOKSTRUCT lParam)
        {
            if (nCode == Win32MouseHook.HC_ACTION)
            {
                if (wParam.ToInt32() == Win32MouseHook.WM_MOUSEMOVE)
                {
                    string id = "";
                    // Same inclusive bounds test as Initialize, so on a seam the display
                    // enumerated later wins.
                    foreach (var d in _info)
                    {
                        if (lParam.pt.x >= d.Value.rect.X && lParam.pt.x <= (d.Value.rect.X + d.Value.rect.Width)
                            && lParam.pt.y >= d.Value.rect.Y && lParam.pt.y <= (d.Value.rect.Y + d.Value.rect.Height))
                        {
                            id = d.Key;
                        }
                    }

                    // An empty id means the pointer is outside every known display, and the
                    // pointer staying on the same display does nothing. A move while the worker is
                    // busy is left to a later move, which still finds the display changed.
                    if (id != "" && !_worker.IsBusy && _current != id)
                    {
                        // Handlers are added per run and removed by their completion handlers, so
                        // a run does only this move's steps: leaving a non-primary display adds
                        // OffCurrent, entering one adds OnCurrent, moving between two non-primary
                        // displays adds both.
                        if (_info.ContainsKey(_current) && _info[_current].primary == false)
                        {
                            _worker.DoWork += OffCurrent;
                            _worker.RunWorkerCompleted += OnCompleteOffCurrent;

                            // OffCurrent dims this display on the worker thread.
                            _previous = _current;
                        }
                        if (_info.ContainsKey(id) && _info[id].primary == false)
                        {
                            _worker.DoWork += OnCurrent;
                            _worker.RunWorkerCompleted += OnCompleteOnCurrent;
                        }
                        // Set before the worker starts because OnCurrent reads _current to
                        // pick the display to restore; one run dims and restores.
                        _current = id;
                        _worker.RunWorkerAsync();
                    }
                }
            }

            // Returns the next hook's result so other hooks and the system still see the move.
            return Win32MouseHook.CallNextHookEx(_hook, nCode, wParam, ref lParam);
        }

        void OffCurrent(object sender, DoWorkEventArgs e)
        {
            // _previous changes only while the worker is idle, so it stays fixed for the whole
            // run.
            SetBrightness(_previous, 0);
        }

        void OnCompleteOffCurrent(object sender, RunWorkerCompletedEventArgs e)
        {
            // Unsubscribing here stops this step from repeating on later runs that did not ask for
            // it.
            _worker.DoWork -= OffCurrent;
            _worker.RunWorkerCompleted -= OnCompleteOffCurrent;
        }

        void OnCurrent(object sender, DoWorkEventArgs e)
        {
            // _current names a non-primary display in _info here, because MouseProc adds this
            // handler only after that check.
            SetBrightness(_current, _info[_current].brightness);
        }

        void OnCompleteOnCurrent(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= OnCurrent;
            _worker.RunWorkerCompleted -= OnCompleteOnCurrent;
        }

        void OnClose(object sender, EventArgs e)
        {
            Close();
        }

        void OnAbout(object sender, EventArgs e)
        {
            // Each click opens a new, non-modal about window.
            new AboutDialog().Show();
        }
    }
}
