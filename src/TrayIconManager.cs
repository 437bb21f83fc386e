/*
 * Shows a notification-area icon for the plugin, with a context menu to open the pairing dialog,
 * open the HTML user manual, or refresh the dashboard. The constructor captures the WPF dispatcher
 * and starts a background STA thread that builds the menu and icon and runs a WinForms message
 * loop for them. Menu and icon clicks arrive on that thread, so ShowPairingWindow marshals dialog
 * work onto the WPF dispatcher, where a single dialog instance is kept. ResolveUserManualPath
 * probes fixed candidate locations in order, and Dispose hides the icon and frees the custom icon
 * handle and the menu.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using InventoryPlusPlugIn;
using ParkingPlugin.View;

namespace ParkingPlugin
{
    public class TrayIconManager : IDisposable
    {
        /// <summary>
        /// Created on the tray thread, not in the constructor, so this and _contextMenu stay null
        /// until RunTrayLoop reaches them.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private System.Windows.Forms.ContextMenuStrip _contextMenu;
        private Thread _trayThread;
        private Icon _currentCustomIcon;
        private bool _disposed;
        /// <summary>
        /// Captured on the constructing thread; falls back to that thread's dispatcher when no WPF
        /// Application exists.
        /// </summary>
        private readonly Dispatcher _wpfDispatcher;

        // Keep a strong reference to the open dialog to avoid GC and duplicate window popups
        private ParkingPairingDialog _activePairingWindow;

        /// <summary>
        /// Used by Dispose to free the native icon handle created in LoadTrayIcon.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Overwritten by each construction, so it holds the latest manager.
        /// </summary>
        public static TrayIconManager Instance { get; private set; }

        public TrayIconManager()
        {
            Instance = this;
            _wpfDispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            
            // Launch a lightweight background STA thread to host the standard Win32/WinForms tray menu events
            _trayThread = new Thread(RunTrayLoop) { IsBackground = true };
            // Must be set before Start; the WinForms menu and NotifyIcon need a single-threaded
            // apartment.
            _trayThread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the process alive when the foreground
            // threads end.
            _trayThread.Start();
        }

        private void RunTrayLoop()
        {
            try
            {
                // Create context menu
                _contextMenu = new System.Windows.Forms.ContextMenuStrip();
                
                // Disabled so it serves only as a status label.
                var statusItem = _contextMenu.Items.Add("Parking Ticketing Active");
                statusItem.Enabled = false;
                
                _contextMenu.Items.Add(new ToolStripSeparator());

                var showItem = _contextMenu.Items.Add("Connect Parking POS (Show QR Code)");
                showItem.Click += (s, e) => ShowPairingWindow();

                var manualItem = _contextMenu.Items.Add("📖 Open User Manual");
                manualItem.Click += (s, e) => OpenUserManual();

                var refreshItem = _contextMenu.Items.Add("Refresh Dashboard");
                refreshItem.Click += (s, e) => 
                {
                    // Passes an anonymous object whose Action the service matches
                    // case-insensitively; nothing happens if no service has been constructed.
                    ParkingTicketingService.Instance?.Func(new { Action = "RefreshTickets" });
                };

                _notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Text = "InventoryPlus Parking Ticketing",
                    ContextMenuStrip = _contextMenu,
                    Icon = LoadTrayIcon(),
                    Visible = true
                };

                // Left-click handles opening the setup window, double-click as well
                _notifyIcon.MouseClick += (s, e) =>
                {
                    // Only left clicks open the dialog; right clicks are left to the
                    // ContextMenuStrip.
                    if (e.Button == MouseButtons.Left)
                    {
                        ShowPairingWindow();
                    }
                };
                _notifyIcon.DoubleClick += (s, e) => ShowPairingWindow();

                // Blocks this thread in a WinForms message loop, which is where the icon and menu
                // events are raised.
                System.Windows.Forms.Application.Run();
            }
            catch
            {
                // silently fail if running in constricted environments (e.g. tests or headless)
            }
        }

        public void ShowPairingWindow()
        {
            // Returns silently when no dispatcher was captured.
            if (_wpfDispatcher == null) return;

            // BeginInvoke queues the work on the WPF thread and returns at once, so the tray
            // thread never waits, and errors surface in the message box below rather than to the
            // caller.
            _wpfDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // If dialog is already open, focus it instead of creating duplicate instances
                    if (_activePairingWindow != null && _activePairingWindow.IsLoaded)
                    {
                        // A minimized existing dialog is restored before it is focused.
                        if (_activePairingWindow.WindowState == System.Windows.WindowState.Minimized)
                            _activePairingWindow.WindowState = System.Windows.WindowState.Normal;
                        _activePairingWindow.Activate();
                        return;
                    }
                    _activePairingWindow = new ParkingPairingDialog();
                    // Clearing the field on close lets the next request build a fresh dialog.
                    _activePairingWindow.Closed += (s, e) => _activePairingWindow = null;
                    _activePairingWindow.Show();
                    _activePairingWindow.Activate();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Failed to open QR pairing dialog: " + ex.Message, "Parking Plugin", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }));
        }

        /// <summary>
        /// Converts the embedded PNG to an icon handle and keeps it in _currentCustomIcon so
        /// Dispose can destroy it; a missing resource or any failure falls back to the stock
        /// application icon.
        /// </summary>
        private Icon LoadTrayIcon()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var rs = asm.GetManifestResourceStream("ParkingPlugin.Images.Parking32x32.png"))
                {
                    if (rs != null)
                    {
                        using (var bmp = new Bitmap(rs))
                        {
                            IntPtr hIcon = bmp.GetHicon();
                            _currentCustomIcon = Icon.FromHandle(hIcon);
                            return _currentCustomIcon;
                        }
                    }
                }
            }
            catch { }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Either directory can be supplied by the caller; otherwise the assembly's folder and the
        /// app base directory are used, and a null from either falls back to an empty string.
        /// Returns the first candidate that exists, or null if none does.
        /// </summary>
        public static string ResolveUserManualPath(string asmDir = null, string baseDir = null)
        {
            var asmDirStr = asmDir ?? Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            var baseDirStr = baseDir ?? System.AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            // Example: with base directory C:\App, pluginDir is C:\App\Plugin\ParkingPlugin.
            var pluginDir = Path.Combine(baseDirStr, "Plugin", "ParkingPlugin");

            string[] searchPaths = new[]
            {
                Path.Combine(asmDirStr, "Parking_UserManual.html"),
                Path.Combine(pluginDir, "Parking_UserManual.html"),
                Path.Combine(baseDirStr, "Parking_UserManual.html"),
                Path.Combine(baseDirStr, "ParkingPlugin", "Parking_UserManual.html"),
                Path.Combine(@"D:\Software Developements\InventoryPlus\Source\Main\InventoryPlus\Plugin\ParkingPlugin\Parking_UserManual.html")
            };

            foreach (var p in searchPaths)
            {
                // Probed in array order, so a copy beside the plugin assembly takes precedence
                // over the others.
                if (!string.IsNullOrEmpty(p) && File.Exists(p))
                    return p;
            }
            return null;
        }

        public static void OpenUserManual()
        {
            try
            {
                string manualPath = ResolveUserManualPath();
                if (!string.IsNullOrEmpty(manualPath))
                {
                    // UseShellExecute lets the shell open the HTML file with its associated
                    // default program.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = manualPath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    // These are WinForms message boxes, shown on whichever thread called
                    // OpenUserManual; from the menu that is the tray thread.
                    MessageBox.Show("Parking_UserManual.html could not be found in the plugin directory.", 
                        "User Manual Not Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open User Manual: " + ex.Message, 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void Dispose()
        {
            // The flag makes repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;

            try
            {
                if (_notifyIcon != null)
                {
                    // Hiding first removes the icon from the notification area before the object
                    // is released.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
                
                if (_currentCustomIcon != null)
                {
                    // Icon.FromHandle does not take ownership of the handle, so it is destroyed
                    // explicitly before the wrapper is disposed.
                    DestroyIcon(_currentCustomIcon.Handle);
                    _currentCustomIcon.Dispose();
                    _currentCustomIcon = null;
                }

                // Cleanup errors are swallowed so Dispose does not throw.
                _contextMenu?.Dispose();
            }
            catch { }
        }
    }
}
