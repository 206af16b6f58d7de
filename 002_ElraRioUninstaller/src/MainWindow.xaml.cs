using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

using ElraRio.Brand;

namespace ElraRio.Uninstaller
{
    /// <summary>
    /// Uninstaller in three steps: confirm, working and done.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ObservableCollection<string> _log = new ObservableCollection<string>();
        private bool _busy;

        public MainWindow()
        {
            InitializeComponent();
            WizardText.ApplyTo(this, LogList);
            LogList.ItemsSource = _log;
        }

        private void Close_Click(object _, RoutedEventArgs e)
        {
            if (_busy)
            {
                return; // never close under an in-flight run
            }

            Close();
        }

        private async void Uninstall_Click(object _, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // The app's files can't be removed while it runs.
            if (UninstallRunner.IsAppRunning())
            {
                MessageBox.Show(this, WizardText.T("u_app_running"), Title, MessageBoxButton.OK,
                    MessageBoxImage.Information, MessageBoxResult.OK, WizardText.BoxOptions);
                return;
            }

            _busy = true;
            Show(StepWorking, StepConfirm);

            string? failure = await UninstallRunner.RunAsync(App.InstallRoot, App.DataDir, WipeBox.IsChecked == true, line =>
            {
                // Marshal each reported line to the UI thread.
                Dispatcher.Invoke(() =>
                {
                    _log.Add(line);
                    LogScroll.ScrollToEnd();
                });
            });

            DoneBody.Text = failure ?? WizardText.T("u_log_uninstalled");
            if (!UninstallRunner.LastCleanupOk)
            {
                DoneBody.Text += Environment.NewLine + WizardText.T("u_log_cleanup_failed");
            }

            _busy = false;
            Show(StepDone, StepWorking);
        }

        // The old page is hidden, then the new one is faded in, as in the installer.
        private static void Show(UIElement next, UIElement hide)
        {
            hide.Visibility = Visibility.Collapsed;
            next.Opacity = 0;
            next.Visibility = Visibility.Visible;
            next.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(
                    0, 1, TimeSpan.FromMilliseconds(140)));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Also blocks Alt+F4 and the title bar's close button while a run is in flight.
            if (_busy)
            {
                e.Cancel = true;
            }

            base.OnClosing(e);
        }
    }
}
