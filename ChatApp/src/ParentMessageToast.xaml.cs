/*
 * A small popup announcing a parent's message: it slides in from beyond the right edge to the
 * bottom-right corner of the work area and closes itself after 120 seconds. Reply raises
 * ReplyClicked and closes at once. Dismiss raises Dismissed and slides out before closing. The
 * timer also slides the toast out but raises neither event. UpdateContent restarts the countdown,
 * so a newer message keeps the toast open.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ChatApp
{
    public partial class ParentMessageToast : Window
    {
        /// <summary>
        /// Created lazily by RestartAutoDismiss and stopped on each close path before the window
        /// closes.
        /// </summary>
        private DispatcherTimer _autoDismiss;

        private const double AnimationDurationMs = 280;
        private const int AutoDismissSeconds = 120;
        private const double EdgeGutter = 10;           // pixels of breathing room from screen edges

        public event Action ReplyClicked;
        public event Action Dismissed;

        public ParentMessageToast(string parentName, string body)
        {
            InitializeComponent();
            UpdateContent(parentName, body);
        }

        public void UpdateContent(string parentName, string body)
        {
            HeaderText.Text = string.IsNullOrWhiteSpace(parentName) ? "Parent" : parentName;
            // The avatar shows the name's first character uppercased, or "P" when the name is
            // blank.
            AvatarInitial.Text = string.IsNullOrWhiteSpace(parentName) ? "P" : parentName.Substring(0, 1).ToUpperInvariant();
            BodyText.Text = body ?? string.Empty;
            RestartAutoDismiss();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SlideIn();
            // Restarted here as well so the countdown runs from when the window is shown, not from
            // construction.
            RestartAutoDismiss();
        }

        private void Reply_Click(object sender, RoutedEventArgs e)
        {
            ReplyClicked?.Invoke();
            CloseQuietly();
        }

        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            Dismissed?.Invoke();
            SlideOutAndClose();
        }

        private void SlideIn()
        {
            Rect wa = SystemParameters.WorkArea;
            // For example, a work area with Right 1920 and Bottom 1040 and a 360 by 120 window
            // give a target Left of 1550 and a Top of 910.
            double targetLeft = wa.Right - Width - EdgeGutter;
            double targetTop = wa.Bottom - Height - EdgeGutter;

            Top = targetTop;
            // Starting at the work area's right edge places the window off-screen, so the
            // animation moves it into view.
            Left = wa.Right;

            var slide = new DoubleAnimation(targetLeft, new Duration(TimeSpan.FromMilliseconds(AnimationDurationMs)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(LeftProperty, slide);
        }

        private void SlideOutAndClose()
        {
            _autoDismiss?.Stop();
            var slide = new DoubleAnimation(SystemParameters.WorkArea.Right, new Duration(TimeSpan.FromMilliseconds(AnimationDurationMs)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            // Closing waits until the slide-out completes so the window visibly leaves before it
            // goes.
            slide.Completed += (s, e) => CloseQuietly();
            BeginAnimation(LeftProperty, slide);
        }

        private void CloseQuietly()
        {
            _autoDismiss?.Stop();
            try { Close(); } catch { /* already closing */ }
        }

        private void RestartAutoDismiss()
        {
            if (_autoDismiss == null)
            {
                _autoDismiss = new DispatcherTimer { Interval = TimeSpan.FromSeconds(AutoDismissSeconds) };
                _autoDismiss.Tick += (s, e) =>
                {
                    _autoDismiss.Stop();
                    SlideOutAndClose();
                };
            }

            // Stop followed by Start resets the interval, so the full 120 seconds counts from the
            // latest call.
            _autoDismiss.Stop();
            _autoDismiss.Start();
        }
    }
}
