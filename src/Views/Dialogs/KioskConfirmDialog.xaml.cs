/*
 * Shows a modal yes/no prompt and returns true only when the Yes button closes it. Ask fills the
 * texts through Configure, then sizes the dialog to cover the loaded main window, or centers it at
 * a fixed size. TryPromptEnableCamera builds on Ask and calls
 * DesktopCameraAccess.TryEnableForThisApp only after a Yes.
 */
using System;
using System.Windows;
using SalonCheckin.Helpers;

namespace SalonCheckin.Views.Dialogs
{
    /// <summary>
    /// Modal Yes/No dialog.
    /// Used for privacy / consent prompts (e.g. QR webcam enablement).
    /// </summary>
    public partial class KioskConfirmDialog : Window
    {
        public KioskConfirmDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null arguments become empty text or the default "Yes"/"No" labels, so call this before
        /// showing the dialog.
        /// </summary>
        public void Configure(string title, string message, string yesText, string noText)
        {
            TitleText.Text = title ?? string.Empty;
            MessageText.Text = message ?? string.Empty;
            YesButton.Content = yesText ?? "Yes";
            NoButton.Content = noText ?? "No";
        }

        private void OnYes(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnNo(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public static bool Ask(string title, string message, string yesText, string noText)
        {
            var owner = Application.Current?.MainWindow;
            var dlg = new KioskConfirmDialog();
            dlg.Configure(title, message, yesText, noText);

            // ActualWidth and ActualHeight are only meaningful for a loaded window. Math.Max keeps
            // at least 640x480, so a 500x400 owner yields a 640x480 dialog at the owner's corner.
            if (owner != null && owner.IsLoaded)
            {
                dlg.Owner = owner;
                // Cover the owner window.
                dlg.Width = Math.Max(owner.ActualWidth, 640);
                dlg.Height = Math.Max(owner.ActualHeight, 480);
                dlg.Left = owner.Left;
                dlg.Top = owner.Top;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dlg.Width = 900;
                dlg.Height = 600;
            }

            // Closing the dialog without pressing a button is treated the same as No.
            return dlg.ShowDialog() == true;
        }

        /// <summary>
        /// Asks for camera access and, if approved, enables it for this app.
        /// </summary>
        public static bool TryPromptEnableCamera()
        {
            if (!Ask(
                    "Camera access",
                    "Allow this kiosk to use the webcam for QR check-in?",
                    "Enable camera",
                    "Not now"))
            {
                return false;
            }

            return DesktopCameraAccess.TryEnableForThisApp(out _);
        }
    }
}
