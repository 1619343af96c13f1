/*
 * Shows a modal-style message box as an overlay inside a parent panel and lets callers await the
 * button the user presses. ShowAsync creates a fresh control, adds it to the panel on top of its
 * siblings, fills in title, message, icon and localized buttons, then plays a show animation. It
 * waits on a TaskCompletionSource that a button click completes, plays a hide animation and
 * removes the control. ShowDialogAsync must run before the result is awaited, because it is what
 * creates that TaskCompletionSource.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using InstallerApp.Localization;

namespace InstallerApp
{
    public partial class ModernDialog : UserControl
    {
        public enum ModernDialogButton
        {
            OK,
            OKCancel,
            YesNo,
            YesNoCancel
        }

        public enum ModernDialogIcon
        {
            None,
            Information,
            Question,
            Warning,
            Error
        }

        /// <summary>
        /// Buttons only ever produce OK, Cancel, Yes or No; None is never set by this class.
        /// </summary>
        public enum ModernDialogResult
        {
            None,
            OK,
            Cancel,
            Yes,
            No
        }

        /// <summary>
        /// Created anew by ShowDialogAsync and completed by the first button click; it stays null
        /// until the dialog is shown.
        /// </summary>
        private TaskCompletionSource<ModernDialogResult> _dialogTaskSource;
        private LocalizationManager _localization;

        /// <summary>
        /// Starts collapsed so the control takes no space and is not drawn until ShowDialogAsync
        /// makes it visible.
        /// </summary>
        public ModernDialog()
        {
            InitializeComponent();
            _localization = LocalizationManager.Instance;
            Visibility = Visibility.Collapsed;
        }

        public static async Task<ModernDialogResult> ShowAsync(
            string message,
            string title,
            ModernDialogButton buttons,
            ModernDialogIcon icon,
            Panel parentContainer)
        {
            var dialog = new ModernDialog();

            parentContainer.Children.Add(dialog);
            // A Z-index of 9999 draws the dialog above other children of the same panel unless one
            // of them uses a higher value.
            Panel.SetZIndex(dialog, 9999);

            dialog.TitleText.Text = title;
            dialog.MessageText.Text = message;
            dialog.SetIcon(icon);
            dialog.AddButtons(buttons);

            // Awaiting the show animation first means a click during the 300 ms intro is still
            // recorded, since the task source already exists once ShowDialogAsync starts.
            await dialog.ShowDialogAsync();
            // Suspends here until a button click completes the task; nothing else in this class
            // completes it.
            var result = await dialog._dialogTaskSource.Task;
            // The control is removed only after the 200 ms fade-out, so the exit animation is
            // visible.
            await dialog.HideDialogAsync();

            // Remove from parent container
            parentContainer.Children.Remove(dialog);

            return result;
        }

        /// <summary>
        /// Only the icon container's background brush and path geometry change per icon; None
        /// collapses the container instead. A value outside the enum matches no case and leaves the
        /// XAML defaults.
        /// </summary>
        private void SetIcon(ModernDialogIcon icon)
        {
            switch (icon)
            {
                case ModernDialogIcon.Information:
                    IconContainer.Background = new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xE2));
                    IconPath.Data = Geometry.Parse("M12,2A10,10 0 0,1 22,12A10,10 0 0,1 12,22A10,10 0 0,1 2,12A10,10 0 0,1 12,2M12,4A8,8 0 0,0 4,12A8,8 0 0,0 12,20A8,8 0 0,0 20,12A8,8 0 0,0 12,4M11,16.5L6.5,12L7.91,10.59L11,13.67L16.59,8.09L18,9.5L11,16.5Z");
                    break;
                case ModernDialogIcon.Question:
                    IconContainer.Background = new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xE2));
                    IconPath.Data = Geometry.Parse("M10,19H13V22H10V19M12,2C17.35,2.22 19.68,7.62 16.5,11.67C15.67,12.67 14.33,13.33 13.67,14.17C13,15 13,16 13,17H10C10,15.33 10,13.92 10.67,12.92C11.33,11.92 12.67,11.33 13.5,10.67C15.92,8.43 15.32,5.26 12,5A3,3 0 0,0 9,8H6A6,6 0 0,1 12,2Z");
                    break;
                case ModernDialogIcon.Warning:
                    IconContainer.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
                    IconPath.Data = Geometry.Parse("M13,14H11V10H13M13,18H11V16H13M1,21H23L12,2L1,21Z");
                    break;
                case ModernDialogIcon.Error:
                    IconContainer.Background = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
                    IconPath.Data = Geometry.Parse("M12,2C17.53,2 22,6.47 22,12C22,17.53 17.53,22 12,22C6.47,22 2,17.53 2,12C2,6.47 6.47,2 12,2M15.59,7L12,10.59L8.41,7L7,8.41L10.59,12L7,15.59L8.41,17L12,13.41L15.59,17L17,15.59L13.41,12L17,8.41L15.59,7Z");
                    break;
                case ModernDialogIcon.None:
                    IconContainer.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Clearing first keeps buttons from a previous layout from remaining. In every layout the
        /// primary button is added last, after the secondary ones, and the button texts come from
        /// the current language through LocalizationManager.
        /// </summary>
        private void AddButtons(ModernDialogButton buttons)
        {
            ButtonPanel.Children.Clear();

            switch (buttons)
            {
                case ModernDialogButton.OK:
                    AddButton(_localization.GetDialogString("button.ok"), ModernDialogResult.OK, true);
                    break;

                case ModernDialogButton.OKCancel:
                    AddButton(_localization.GetDialogString("button.cancel"), ModernDialogResult.Cancel, false);
                    AddButton(_localization.GetDialogString("button.ok"), ModernDialogResult.OK, true);
                    break;

                case ModernDialogButton.YesNo:
                    AddButton(_localization.GetDialogString("button.no"), ModernDialogResult.No, false);
                    AddButton(_localization.GetDialogString("button.yes"), ModernDialogResult.Yes, true);
                    break;

                case ModernDialogButton.YesNoCancel:
                    AddButton(_localization.GetDialogString("button.cancel"), ModernDialogResult.Cancel, false);
                    AddButton(_localization.GetDialogString("button.no"), ModernDialogResult.No, false);
                    AddButton(_localization.GetDialogString("button.yes"), ModernDialogResult.Yes, true);
                    break;
            }
        }

        /// <summary>
        /// The primary flag sets both a semibold font and the "PrimaryDialogButton" style from this
        /// control's resources, while other buttons get "SecondaryDialogButton". Each button
        /// carries an 8-pixel left margin to space it from the previous one.
        /// </summary>
        private void AddButton(string text, ModernDialogResult result, bool isPrimary)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(24, 12, 24, 12),
                Margin = new Thickness(8, 0, 0, 0),
                FontSize = 14,
                FontWeight = isPrimary ? FontWeights.SemiBold : FontWeights.Normal,
                Cursor = System.Windows.Input.Cursors.Hand,
                MinWidth = 100
            };

            if (isPrimary)
            {
                button.Style = (Style)Resources["PrimaryDialogButton"];
            }
            else
            {
                button.Style = (Style)Resources["SecondaryDialogButton"];
            }

            // TrySetResult keeps only the first click; later clicks, for example a double-click,
            // return false and leave the result unchanged.
            button.Click += (s, e) =>
            {
                _dialogTaskSource?.TrySetResult(result);
            };

            ButtonPanel.Children.Add(button);
        }

        /// <summary>
        /// Overlay opacity fades in over 200 ms while the dialog scales from 0.8 to 1 and its
        /// border fades in over 300 ms. The 0.3 BackEase amplitude lets the scale briefly pass 1
        /// before settling.
        /// </summary>
        private async Task ShowDialogAsync()
        {
            _dialogTaskSource = new TaskCompletionSource<ModernDialogResult>();
            Visibility = Visibility.Visible;

            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var scaleIn = new DoubleAnimation
            {
                From = 0.8,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
            };

            var borderFadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            Overlay.BeginAnimation(OpacityProperty, fadeIn);
            DialogScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
            DialogScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
            DialogBorder.BeginAnimation(OpacityProperty, borderFadeIn);

            // 300 ms matches the longest show animation, so the method returns only after the
            // dialog has fully appeared.
            await Task.Delay(300);
        }

        /// <summary>
        /// All three exit animations last 200 ms: the overlay and border fade to 0 and the dialog
        /// shrinks to 0.9.
        /// </summary>
        private async Task HideDialogAsync()
        {
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var scaleOut = new DoubleAnimation
            {
                From = 1,
                To = 0.9,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var borderFadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            Overlay.BeginAnimation(OpacityProperty, fadeOut);
            DialogScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
            DialogScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut);
            DialogBorder.BeginAnimation(OpacityProperty, borderFadeOut);

            await Task.Delay(200);
            // Collapsing only after the 200 ms delay keeps the fade-out visible before the control
            // stops being drawn.
            Visibility = Visibility.Collapsed;
        }
    }
}
