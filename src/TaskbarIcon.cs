/*
 * Places the application icon in the notification area and routes its clicks, its two-item context
 * menu and its balloon tips to the main window. setUpTrayNotifyIconElements must run before the
 * icon appears or responds, and each further call attaches every handler again. setTipMsg records
 * whether the tip it shows is a diagnostics error, and btClicked reads that flag to decide whether
 * to reveal the diagnostics panel along with the window.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;

namespace MSeriesControllerGUI
{
    public class TaskbarIcon
    {
        public NotifyIcon nIcon { get; set; } = new NotifyIcon();
        ContextMenu contextMenuForTrayIcon { get; set; } = new System.Windows.Forms.ContextMenu();
        MenuItem menuItemForQuitting { get; set; } = new System.Windows.Forms.MenuItem();
        MenuItem menuItemToShowTheWindow { get; set; } = new System.Windows.Forms.MenuItem();
        MainWindow handleToControlMainWindow;
        /// <summary>
        /// Holds the flag from the latest setTipMsg call and is false until the first tip is shown.
        /// </summary>
        bool showDiagnosticsOnClick;

        public TaskbarIcon(MainWindow _handleToControlMainWindow) {
            handleToControlMainWindow = _handleToControlMainWindow;
        }

        public void setUpTrayNotifyIconElements() {
            nIcon.Icon = Properties.Resources.m_series_logo_icon;
            nIcon.Visible = true;
            nIcon.MouseClick += new MouseEventHandler(handleIconClick);
            nIcon.BalloonTipClicked += new EventHandler(btClicked);

            contextMenuForTrayIcon.MenuItems.AddRange(new[] { menuItemToShowTheWindow, menuItemForQuitting });
            // Index sets each item's position, which matches the order the items were added: Show
            // first, Exit second.
            menuItemToShowTheWindow.Index = 0;
            menuItemToShowTheWindow.Text = "Show";
            menuItemToShowTheWindow.Click += delegate (object sender, EventArgs e) {
                handleToControlMainWindow.uponWindowActivation(sender, e);
            };
            menuItemForQuitting.Index = 1;
            menuItemForQuitting.Text = "Exit";
            menuItemForQuitting.Click += delegate (object sender, EventArgs e) {
                // Shuts down the whole WPF application rather than only hiding the window.
                System.Windows.Application.Current.Shutdown();
            };
            nIcon.ContextMenu = contextMenuForTrayIcon;
        }

        public void setTipMsg(string tipText, ToolTipIcon tipIcon, bool isDiagErrorMsg) {
            clearExistingBalloonTip();
            showDiagnosticsOnClick = isDiagErrorMsg;
            // Requests that the tip stay up for 1000 ms, under a fixed title.
            nIcon.ShowBalloonTip(1000,"FENSANIA M-Series",tipText, tipIcon);
        }

        public void btClicked(Object sender, EventArgs e) {
            Console.WriteLine("Activating our window");
            handleToControlMainWindow.uponWindowActivation(sender, e);
            if (showDiagnosticsOnClick) {
                handleToControlMainWindow.diagnosticsParent.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void handleIconClick(Object sender, MouseEventArgs e) {
            // Only the left button acts here, so right clicks fall through to the context menu
            // that NotifyIcon shows on its own.
            if (e.Button != MouseButtons.Left) return;
            // A visible window is hidden; otherwise it is brought up through the same activation
            // path that the Show menu item uses.
            if (handleToControlMainWindow.IsVisible) {
                handleToControlMainWindow.Hide();
            } else {
                handleToControlMainWindow.uponWindowActivation(sender, e);
            }
        }

        public void clearExistingBalloonTip() {        
            // NotifyIcon doesn't have a way to immediately clear a balloon tip that's already being displayed, but
            // hiding and re-showing the icon clears it
            if (nIcon.Visible) {
                nIcon.Visible = false;
                nIcon.Visible = true;
                // The pause blocks the calling thread for 50 ms after the toggle; when the icon is
                // already hidden, the method returns at once without toggling or sleeping.
                System.Threading.Thread.Sleep(50);
            }
        }
    }
}
