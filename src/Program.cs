/*
 * Starts the local server on the configured port and keeps it running behind a tray icon until
 * Exit is chosen. Application.Run with no form runs the message loop that keeps the process alive.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OfflineTallyConnector.Properties;

namespace OfflineTallyConnector
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var server = new LocalServer(Settings.Default.ServerPort);
            server.Start();
            var icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Offline Tally Connector on port " + Settings.Default.ServerPort, Visible = true };
            icon.ContextMenu = new ContextMenu(new[]
            {
                new MenuItem("Exit", delegate
                {
                    // Stops the server first, then hides the icon so it does not linger in the
                    // tray after the loop ends.
                    server.Stop();
                    icon.Visible = false;
                    Application.Exit();
                })
            });
            Application.Run();
        }
    }
}
