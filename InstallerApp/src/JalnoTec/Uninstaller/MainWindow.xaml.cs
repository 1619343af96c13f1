/*
 * A WPF window that walks the user through removing the product. It moves through a splash screen,
 * an uninstall prompt, a progress screen, and then either a success or a failure screen. Each
 * screen is a Grid shown or hidden through Visibility, Opacity and IsHitTestVisible, and every
 * change clones the FadeOut and FadeIn storyboards, fades the current screen out, and reveals the
 * next one in the fade-out's Completed handler. After the user confirms, StartUninstallation runs
 * the UninstallerClient steps in a fixed order on worker threads and ends in ShowSuccess or
 * ShowFailure. All visible text comes from the shared LocalizationManager and is rewritten
 * whenever it raises PropertyChanged.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalnoTec.Uninstaller
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs the splash delay once. Both Timer_Tick and Splash_MouseDown stop it before leaving
        /// the splash, so whichever comes first ends the wait. It stays null in silent mode.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timer;
        /// <summary>
        /// Assigned only when the window is not in silent mode, so in that mode every method that
        /// reads it would fail on null.
        /// </summary>
        private readonly InstallerApp.Localization.LocalizationManager localization;
        
        // Exit codes
        private const int EXIT_SUCCESS = 0;
        /// <summary>
        /// Passed to Application.Shutdown when the user cancels, so it becomes the process exit
        /// code.
        /// </summary>
        private const int EXIT_USER_CANCELLED = 4;
        /// <summary>
        /// Together with EXIT_NOT_FOUND, this is only handed to ShowFailure, which prints the
        /// number on the failure screen.
        /// </summary>
        private const int EXIT_CRITICAL_ERROR = 3;
        private const int EXIT_NOT_FOUND = 10;

        /// <summary>
        /// The constructor wires the window in a dependent order: the localization manager first,
        /// then the XAML elements, then the text and the language list that use both. Only after
        /// that does it start the splash timer.
        /// </summary>
        public MainWindow()
        {
            // Skip UI initialization if running in silent mode
            if (App.SilentMode)
            {
                // Returning before InitializeComponent leaves the named XAML elements, the timer
                // and localization unset, so nothing else in this window can run safely in silent
                // mode.
                return;
            }
            
            localization = InstallerApp.Localization.LocalizationManager.Instance;
            InitializeComponent();
            // This needs InitializeComponent to have run first, because UpdateUIText writes into
            // the named controls.
            SetupLocalization();
            InitializeLanguageSelector();
            
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(3);
            timer.Tick += Timer_Tick;
            timer.Start();
            
            SplashScreen.MouseDown += Splash_MouseDown;
        }
        
        private void InitializeLanguageSelector()
        {
            // Each language becomes a ComboBoxItem whose Tag holds the code.
            // LanguageSelector_SelectionChanged later reads that code back from the Tag.
            var languages = localization.GetAvailableLanguages();
            foreach (var lang in languages)
            {
                var item = new System.Windows.Controls.ComboBoxItem
                {
                    Content = lang.DisplayName,
                    Tag = lang.Code,
                    IsSelected = lang.IsSelected
                };
                LanguageSelector.Items.Add(item);
                if (lang.IsSelected)
                {
                    LanguageSelector.SelectedItem = item;
                }
            }
        }
        
        private void SetupLocalization()
        {
            // Any PropertyChanged on the manager, whatever property it names, rewrites all text.
            // The lambda is never unsubscribed.
            localization.PropertyChanged += (s, e) => UpdateUIText();
            UpdateUIText();
        }
        
        private void UpdateUIText()
        {
            // Invoke runs synchronously on the UI thread, so the refresh works even if
            // PropertyChanged is raised from another thread.
            Dispatcher.Invoke(() =>
            {
                // One failing lookup or unset control stops the remaining assignments, and the
                // controls after it keep their previous text.
                try
                {
                    Title = localization.GetLocalizedString("uninstaller.window.title");
                    
                    // Splash
                    SplashBrandName.Text = localization.GetLocalizedString("splash.brand_name");
                    SplashProductName.Text = localization.GetLocalizedString("splash.product_name");
                    
                    // Uninstall screen
                    UninstallProductName.Text = localization.GetLocalizedString("splash.product_name");
                    UninstallMessage.Text = localization.GetLocalizedString("uninstaller.message");
                    UninstallButton.Content = localization.GetLocalizedString("uninstaller.button.uninstall");
                    CancelButton.Content = localization.GetLocalizedString("uninstaller.button.cancel");
                    
                    // Progress screen
                    ProgressProductName.Text = localization.GetLocalizedString("splash.product_name");
                    
                    // Success screen
                    SuccessTitle.Text = localization.GetLocalizedString("uninstaller.success.title");
                    SuccessMessage.Text = localization.GetLocalizedString("uninstaller.success.message");
                    CloseButton.Content = localization.GetLocalizedString("uninstaller.button.close");
                    
                    // Failure screen
                    FailureTitle.Text = localization.GetLocalizedString("uninstaller.failure.title");
                    FailureCloseButton.Content = localization.GetLocalizedString("uninstaller.button.close");
                }
                catch (Exception)
                {
                    // Ignore errors if controls not initialized yet
                }
            });
        }
        
        private void LanguageSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (LanguageSelector.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            {
                // Every item was created with a Tag, so ToString is not called on null here.
                string languageCode = item.Tag.ToString();
                localization.ChangeLanguage(languageCode);
                
                // After switching, only the item whose code matches stays marked selected, which
                // keeps the IsSelected flags in step with the active language.
                foreach (System.Windows.Controls.ComboBoxItem langItem in LanguageSelector.Items)
                {
                    langItem.IsSelected = langItem.Tag.ToString() == languageCode;
                }
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stopping first means the tick fires only once.
            timer.Stop();
            TransitionToUninstallScreen();
        }

        private void Splash_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Stopping the timer keeps a later tick from starting a second transition after the
            // click.
            timer.Stop();
            TransitionToUninstallScreen();
        }

        private void TransitionToUninstallScreen()
        {
            // Cloning gives each transition its own storyboard, so the target and the Completed
            // handler set here do not pile up on the shared resource. FindResource throws if the
            // key is missing.
            var fadeOut = ((System.Windows.Media.Animation.Storyboard)FindResource("FadeOut")).Clone();
            var fadeInUninstall = ((System.Windows.Media.Animation.Storyboard)FindResource("FadeIn")).Clone();

            fadeOut.Completed += (s, e) =>
            {
                SplashScreen.Visibility = Visibility.Collapsed;
                // The next screen is set to opacity 0 before it becomes visible, so it does not
                // flash at full opacity before the fade-in starts.
                UninstallScreen.Opacity = 0;
                UninstallScreen.Visibility = Visibility.Visible;
                UninstallScreen.IsHitTestVisible = true;
                System.Windows.Media.Animation.Storyboard.SetTarget(fadeInUninstall, UninstallScreen);
                fadeInUninstall.Begin();
            };

            System.Windows.Media.Animation.Storyboard.SetTarget(fadeOut, SplashScreen);
            fadeOut.Begin();
        }

        /// <summary>
        /// The confirmation dialog is hosted inside DialogContainer rather than shown as a separate
        /// window.
        /// </summary>
        private async void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Show confirmation dialog
            bool confirmed = await ShowConfirmationDialogAsync(
                localization.GetLocalizedString("uninstaller.confirm.message"),
                localization.GetLocalizedString("uninstaller.confirm.title")
            );
            
            if (!confirmed)
            {
                // Declining leaves the uninstall screen as it was, with both buttons still
                // enabled.
                return;
            }
            
            // Disable buttons
            UninstallButton.IsEnabled = false;
            // Both buttons are disabled before the fade starts, so a second click cannot start
            // another transition or shut the app down mid-removal.
            CancelButton.IsEnabled = false;

            // Transition to progress screen
            var fadeOut = ((System.Windows.Media.Animation.Storyboard)FindResource("FadeOut")).Clone();
            var fadeIn = ((System.Windows.Media.Animation.Storyboard)FindResource("FadeIn")).Clone();

            // Removal starts only once the uninstall screen has faded out. The returned task is
            // discarded, so StartUninstallation must handle its own exceptions, and its catch-all
            // does.
            fadeOut.Completed += (s, args) =>
            {
                UninstallScreen.Visibility = Visibility.Collapsed;
                ProgressScreen.Opacity = 0;
                ProgressScreen.Visibility = Visibility.Visible;
                ProgressScreen.IsHitTestVisible = true;
                System.Windows.Media.Animation.Storyboard.SetTarget(fadeIn, ProgressScreen);
                fadeIn.Begin();

                // Start actual uninstallation
                _ = StartUninstallation();
            };

            System.Windows.Media.Animation.Storyboard.SetTarget(fadeOut, UninstallScreen);
            fadeOut.Begin();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // A cancelled uninstall ends the process with its own exit code.
            Application.Current.Shutdown(EXIT_USER_CANCELLED);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Shutdown without an argument ends the process with exit code 0.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Each step runs on the thread pool through Task.Run. Because the method starts on the UI
        /// thread, each await resumes there, so the calls between steps touch controls directly.
        /// The half-second pauses keep each status line readable. Steps run strictly in order, with
        /// the files removed last. A step's failure skips all later steps, and earlier steps are
        /// not undone.
        /// </summary>
        private async Task StartUninstallation()
        {
            var uninstaller = new UninstallerClient();

            try
            {
                // Step 1: Initialize (0-10%)
                UpdateProgress(0, localization.GetLocalizedString("uninstaller.progress.initializing"));
                await Task.Delay(500);

                // Step 2: Find installation (10-20%)
                UpdateProgress(10, localization.GetLocalizedString("uninstaller.progress.finding_installation"));
                var installPath = await Task.Run(() => uninstaller.FindInstallation());

                // A null or empty path ends the run with code 10 before anything is stopped or
                // removed.
                if (string.IsNullOrEmpty(installPath))
                {
                    ShowFailure(EXIT_NOT_FOUND, localization.GetLocalizedString("uninstaller.error.not_found"));
                    return;
                }

                // Step 3: Stop processes (20-30%)
                UpdateProgress(20, localization.GetLocalizedString("uninstaller.progress.stopping_processes"));
                // Processes are stopped before the service is stopped and deleted, and both happen
                // before the files are deleted.
                await Task.Run(() => uninstaller.StopJalnoTecProcesses());
                await Task.Delay(500);

                // Step 4: Stop service (30-40%)
                UpdateProgress(30, localization.GetLocalizedString("uninstaller.progress.stopping_service"));
                await Task.Run(() => uninstaller.StopService());
                await Task.Delay(500);

                // Step 5: Delete service (40-50%)
                UpdateProgress(40, localization.GetLocalizedString("uninstaller.progress.removing_service"));
                await Task.Run(() => uninstaller.DeleteService());
                await Task.Delay(500);

                // Step 6: Remove autostart (50-60%)
                UpdateProgress(50, localization.GetLocalizedString("uninstaller.progress.removing_autostart"));
                await Task.Run(() => uninstaller.RemoveAutostart());
                await Task.Delay(500);

                // Step 7: Remove shortcuts (60-70%)
                UpdateProgress(60, localization.GetLocalizedString("uninstaller.progress.removing_shortcuts"));
                await Task.Run(() => uninstaller.RemoveShortcuts());
                await Task.Delay(500);

                // Step 8: Remove registry (70-80%)
                UpdateProgress(70, localization.GetLocalizedString("uninstaller.progress.removing_registry"));
                await Task.Run(() => uninstaller.RemoveUninstallEntry());
                await Task.Delay(500);

                // Step 9: Remove task scheduler (80-90%)
                UpdateProgress(80, localization.GetLocalizedString("uninstaller.progress.removing_tasks"));
                await Task.Run(() => uninstaller.RemoveTaskSchedulerEntries());
                await Task.Delay(500);

                // Step 10: Delete files (90-100%)
                UpdateProgress(90, localization.GetLocalizedString("uninstaller.progress.removing_files"));
                // This is the only step that receives the path found in step 2.
                await Task.Run(() => uninstaller.DeleteInstallationFiles(installPath));
                await Task.Delay(500);

                UpdateProgress(100, localization.GetLocalizedString("uninstaller.progress.complete"));
                // The full bar stays on screen for a second before cleanup is scheduled and the
                // success screen appears.
                await Task.Delay(1000);

                // Schedule delayed cleanup of the Uninstaller directory
                await Task.Run(() => uninstaller.ScheduleDelayedCleanup());

                ShowSuccess();
            }
            catch (Exception ex)
            {
                // Any exception from any step lands here. The general message and the exception
                // text are shown, separated by a blank line.
                ShowFailure(EXIT_CRITICAL_ERROR, 
                    localization.GetLocalizedString("uninstaller.error.general") + "\n\n" + ex.Message);
            }
        }

        private void UpdateProgress(double percentage, string message)
        {
            Dispatcher.Invoke(() =>
            {
                // The bar's full width is 400, so percentage 30 gives (30 / 100) × 400 = 120. F0
                // prints it as "30%".
                ProgressBarFill.Width = (percentage / 100.0) * 400;
                PercentageText.Text = $"{percentage:F0}%";
                ProgressText.Text = message;
            });
        }

        private void ShowSuccess()
        {
            // The failure screen is collapsed both before and after the fade. The success screen
            // is therefore the only one left visible, whatever state the failure screen was in.
            Dispatcher.Invoke(() =>
            {
                // Hide failure screen if visible
                FailureScreen.Visibility = Visibility.Collapsed;
                FailureScreen.Opacity = 0;
                FailureScreen.IsHitTestVisible = false;
                
                var fadeOut = ((System.Windows.Media.Animation.Storyboard)FindResource("FadeOut")).Clone();
                var fadeIn = ((System.Windows.Media.Animation.Storyboard)FindResource("FadeIn")).Clone();

                fadeOut.Completed += (s, args) =>
                {
                    // Hide progress screen
                    ProgressScreen.Visibility = Visibility.Collapsed;
                    ProgressScreen.Opacity = 0;
                    
                    // Ensure failure screen is hidden
                    FailureScreen.Visibility = Visibility.Collapsed;
                    FailureScreen.Opacity = 0;
                    FailureScreen.IsHitTestVisible = false;
                    
                    // Show success screen
                    SuccessScreen.Opacity = 0;
                    SuccessScreen.Visibility = Visibility.Visible;
                    SuccessScreen.IsHitTestVisible = true;
                    System.Windows.Media.Animation.Storyboard.SetTarget(fadeIn, SuccessScreen);
                    fadeIn.Begin();
                };

                // Only the progress screen is faded out, since success is reached only from the
                // progress step.
                System.Windows.Media.Animation.Storyboard.SetTarget(fadeOut, ProgressScreen);
                fadeOut.Begin();
            });
        }

        private void ShowFailure(int errorCode, string errorMessage)
        {
            Dispatcher.Invoke(() =>
            {
                // The text is set immediately, before any fade, so it is already in place when the
                // failure screen appears.
                FailureMessage.Text = errorMessage;
                ErrorCodeText.Text = $"{localization.GetLocalizedString("uninstaller.error.code")}: {errorCode}";

                // Determine which screen is currently visible
                Grid currentScreen = null;
                // The current screen is the first visible one with opacity above 0, checked in the
                // order progress, uninstall, splash. The success screen is not checked. For
                // example, a not-found result while the progress screen is showing fades out the
                // progress screen.
                if (ProgressScreen.Visibility == Visibility.Visible && ProgressScreen.Opacity > 0)
                    currentScreen = ProgressScreen;
                else if (UninstallScreen.Visibility == Visibility.Visible && UninstallScreen.Opacity > 0)
                    currentScreen = UninstallScreen;
                else if (SplashScreen.Visibility == Visibility.Visible && SplashScreen.Opacity > 0)
                    currentScreen = SplashScreen;

                var fadeOut = ((System.Windows.Media.Animation.Storyboard)FindResource("FadeOut")).Clone();
                var fadeIn = ((System.Windows.Media.Animation.Storyboard)FindResource("FadeIn")).Clone();

                // Every other screen is collapsed here, not just the one faded out, so only the
                // failure screen remains.
                fadeOut.Completed += (s, args) =>
                {
                    // Hide all screens
                    SplashScreen.Visibility = Visibility.Collapsed;
                    ProgressScreen.Visibility = Visibility.Collapsed;
                    SuccessScreen.Visibility = Visibility.Collapsed;
                    UninstallScreen.Visibility = Visibility.Collapsed;

                    // Show failure screen
                    FailureScreen.Opacity = 0;
                    FailureScreen.Visibility = Visibility.Visible;
                    FailureScreen.IsHitTestVisible = true;
                    System.Windows.Media.Animation.Storyboard.SetTarget(fadeIn, FailureScreen);
                    fadeIn.Begin();
                };

                // When no screen qualifies, there is nothing to fade. The same
                // hide-all-then-fade-in steps run at once, without waiting for a Completed event.
                if (currentScreen != null)
                {
                    // Fade out current screen, then show failure
                    System.Windows.Media.Animation.Storyboard.SetTarget(fadeOut, currentScreen);
                    fadeOut.Begin();
                }
                else
                {
                    // No current screen visible, just show failure screen
                    SplashScreen.Visibility = Visibility.Collapsed;
                    ProgressScreen.Visibility = Visibility.Collapsed;
                    SuccessScreen.Visibility = Visibility.Collapsed;
                    UninstallScreen.Visibility = Visibility.Collapsed;

                    FailureScreen.Opacity = 0;
                    FailureScreen.Visibility = Visibility.Visible;
                    FailureScreen.IsHitTestVisible = true;
                    System.Windows.Media.Animation.Storyboard.SetTarget(fadeIn, FailureScreen);
                    fadeIn.Begin();
                }
            });
        }
        
        private async Task<bool> ShowConfirmationDialogAsync(string message, string title)
        {
            var result = await InstallerApp.ModernDialog.ShowAsync(
                message,
                title,
                InstallerApp.ModernDialog.ModernDialogButton.YesNo,
                InstallerApp.ModernDialog.ModernDialogIcon.Question,
                DialogContainer
            );
            // Only Yes counts as consent. No, or any other result the dialog returns, is treated
            // as declining.
            return result == InstallerApp.ModernDialog.ModernDialogResult.Yes;
        }
    }
}
