using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ElraRio.Brand;

namespace ElraRio.Installer
{
    /// <summary>
    /// Setup wizard in four steps: welcome, licence, working and done.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ObservableCollection<string> _log = new ObservableCollection<string>();
        private bool _busy;

        private bool Busy
        {
            get => _busy;
            // The title-bar close button is disabled while busy; Escape and Alt+F4 are still
            // stopped by the checks in Close_Click and OnClosing.
            set { _busy = value; CloseBtn.IsEnabled = !value; }
        }

        public MainWindow()
        {
            InitializeComponent();
            // VersionLine and LogList are passed separately from the rest of the window to
            // ApplyTo.
            WizardText.ApplyTo(this, new FrameworkElement[] { VersionLine, LogList });
            LogList.ItemsSource = _log;
            VersionLine.Text = WizardText.F("i_version", ReadVersion());

            string licence = ReadLicence();
            // When the licence cannot be read, a translated fallback is shown and the scroll area
            // keeps the window's flow direction.
            LicenceText.Text = licence ?? WizardText.T("i_licence_unreadable");
            if (licence != null)
            {
                // The licence is shown in its original English text,
                // so it always reads left to right.
                LicenceScroll.FlowDirection = FlowDirection.LeftToRight;
            }

            // Mention the driver step only when PawnIO is not already
            // on the machine.
            WhatThisDoesBody.Text = WhatThisDoes(!InstallRunner.IsPawnIOPresent());
        }

        private static string WhatThisDoes(bool driverNeeded)
        {
            string body = WizardText.T("i_what_body");
            if (!driverNeeded)
            {
                return body;
            }
            // Sentences are joined with a space, except in the CJK
            // languages, which use none.
            bool cjk = WizardText.Code == "ja" || WizardText.Code == "zh-Hans"
                       || WizardText.Code == "zh-Hant";
            // For example, "A." and "B." become "A. B." in most languages but "A.B." in ja,
            // zh-Hans and zh-Hant.
            return body + (cjk ? "" : " ") + WizardText.T("i_what_driver");
        }

        // Dragging the title bar moves the borderless window.
        private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Close_Click(object _, RoutedEventArgs e)
        {
            if (_busy)
            {
                return; // never close under an in-flight step
            }

            Close();
        }

        private void ToLicence_Click(object _, RoutedEventArgs e) => Show(StepLicence, StepWelcome);

        private void BackToWelcome_Click(object _, RoutedEventArgs e) => Show(StepWelcome, StepLicence);

        private void Accept_Changed(object _, RoutedEventArgs e) => InstallBtn.IsEnabled = AcceptBox.IsChecked == true;

        private async void Install_Click(object _, RoutedEventArgs e)
        {
            // Enter can reach this handler from the licence step, so acceptance is checked again
            // even though the Install button stays disabled until it is ticked.
            if (_busy || AcceptBox.IsChecked != true)
            {
                return;
            }

            Busy = true;
            Show(StepWorking, StepLicence);

            // RunAsync returns null on success and the failure text otherwise; only the failure
            // path rewrites the done page, so the success glyph, title and launch box set in XAML
            // stand.
            string failure = await InstallRunner.RunAsync(App.PayloadDir, line =>
            {
                // Marshal each reported line to the UI thread.
                Dispatcher.Invoke(() =>
                {
                    _log.Add(line);
                    LogScroll.ScrollToEnd();
                });
            });

            if (failure != null)
            {
                DoneGlyph.Text = "\uE7BA";
                DoneGlyph.SetResourceReference(Control.ForegroundProperty, "Danger");
                DoneTitle.Text = WizardText.T("i_fail_title");
                DoneBody.Text = failure;
                // The box is also unticked so that Finish, which reads only IsChecked, never
                // launches the app after a failure.
                LaunchBox.IsChecked = false;
                LaunchBox.Visibility = Visibility.Collapsed;
            }

            // Busy is cleared only after the install task completes, so both Close and OnClosing
            // refuse to close the window for the whole run.
            Busy = false;
            Show(StepDone, StepWorking);
        }

        private void Window_KeyDown(object _, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close_Click(this, new RoutedEventArgs());
                return;
            }

            // While busy, Enter does nothing, so the working step can never be skipped from the
            // keyboard.
            if (e.Key != Key.Enter || _busy)
            {
                return;
            }

            // Enter advances whichever step is showing.
            if (StepWelcome.Visibility == Visibility.Visible)
            {
                ToLicence_Click(this, new RoutedEventArgs());
            }
            else if (StepLicence.Visibility == Visibility.Visible)
            {
                Install_Click(this, new RoutedEventArgs()); // no-op unless accepted
            }
            else if (StepDone.Visibility == Visibility.Visible)
            {
                Finish_Click(this, new RoutedEventArgs());
            }
        }

        private void Finish_Click(object _, RoutedEventArgs e)
        {
            if (LaunchBox.IsChecked == true)
            {
                InstallRunner.LaunchApp();
            }

            Close();
        }

        // Pages fade in rather than pop: the old one is hidden, then
        // the new one is shown and faded from transparent to opaque.
        private static void Show(UIElement next, UIElement hide)
        {
            hide.Visibility = Visibility.Collapsed;
            // Opacity is reset to 0 before the element is shown, so the new page never flashes
            // fully opaque before the 140 ms fade starts.
            next.Opacity = 0;
            next.Visibility = Visibility.Visible;
            next.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(
                    0, 1, TimeSpan.FromMilliseconds(140)));
        }

        /// <summary>
        /// The informational version of the running assembly, without
        /// any build metadata after a '+'; empty when none is readable.
        /// </summary>
        private static string ReadVersion()
        {
            try
            {
                string info = Assembly.GetExecutingAssembly()
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(info))
                {
                    // The bare number is what the wizard shows.
                    int plus = info.IndexOf('+');
                    // A '+' at index 0 leaves the text whole, so a version such as "+abc" is never
                    // shown as empty. For example, "1.4.2+9f3c1a" is shown as "1.4.2".
                    return plus > 0 ? info.Substring(0, plus) : info;
                }
            }
            catch
            {
                // Ships without a readable version — say nothing.
            }

            return "";
        }

        /// <summary>
        /// The text of the embedded LICENSE.txt resource, or null when
        /// it cannot be read.
        /// </summary>
        private static string ReadLicence()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string[] names = asm.GetManifestResourceNames();
                foreach (string n in names)
                {
                    // The first resource whose name ends in LICENSE.txt, compared
                    // case-insensitively, is used; any embedding namespace prefix is ignored.
                    if (!n.EndsWith("LICENSE.txt", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using (var s = asm.GetManifestResourceStream(n))
                    {
                        if (s is null)
                        {
                            // A null stream ends the search instead of trying later matches, and
                            // null is returned.
                            break;
                        }

                        using (var r = new StreamReader(s))
                        {
                            return r.ReadToEnd();
                        }
                    }
                }
            }
            catch
            {
                // Unreadable; the caller shows a fallback text.
            }

            return null;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling here also blocks closes that bypass Close_Click, such as Alt+F4, while an
            // install step is running.
            if (_busy)
            {
                e.Cancel = true;
            }

            base.OnClosing(e);
        }
    }
}
