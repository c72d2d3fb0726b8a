// Stand-in for Hardcodet.NotifyIcon.Wpf, which no registry serves here: the TaskbarIcon members the
// console uses (Icon, ToolTipText, its ContextMenu, ShowCustomBalloon, Dispose), over the Windows
// Forms NotifyIcon.
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

[assembly: System.Windows.Markup.XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(nameof(ToolTipText), typeof(string), typeof(TaskbarIcon),
            new PropertyMetadata("", (d, e) => ((TaskbarIcon)d).notifyIcon.Text = ((string)e.NewValue ?? "").Length > 63 ? ((string)e.NewValue).Substring(0, 63) : (string)e.NewValue));

        private readonly System.Windows.Forms.NotifyIcon notifyIcon = new System.Windows.Forms.NotifyIcon();
        private Popup balloon;

        public TaskbarIcon()
        {
            Visibility = Visibility.Collapsed;
            notifyIcon.MouseUp += (s, e) =>
            {
                if (e.Button != System.Windows.Forms.MouseButtons.Right || ContextMenu == null) return;
                ContextMenu.DataContext = DataContext;
                ContextMenu.Placement = PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
            };
        }

        public Icon Icon
        {
            get => notifyIcon.Icon;
            set { notifyIcon.Icon = value; notifyIcon.Visible = value != null; }
        }

        public string ToolTipText
        {
            get => (string)GetValue(ToolTipTextProperty);
            set => SetValue(ToolTipTextProperty, value);
        }

        /// <summary>
        /// Shows the element in a popup at the bottom right of the work area until the timeout (ms) passes.
        /// </summary>
        public void ShowCustomBalloon(UIElement balloonElement, PopupAnimation animation, int? timeout)
        {
            if (balloon != null) balloon.IsOpen = false;
            // Hardcodet's TaskbarIcon places the balloon at the tray's position. This stub instead
            // measures the element and puts it in the work area's corner.
            var area = SystemParameters.WorkArea;
            balloonElement.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            balloon = new Popup
            {
                Child = balloonElement,
                PopupAnimation = animation,
                AllowsTransparency = true,
                Placement = PlacementMode.AbsolutePoint,
                HorizontalOffset = area.Right - balloonElement.DesiredSize.Width,
                VerticalOffset = area.Bottom - balloonElement.DesiredSize.Height,
                IsOpen = true
            };
            if (timeout == null) return;
            var shown = balloon;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout.Value) };
            timer.Tick += (s, e) => { timer.Stop(); shown.IsOpen = false; };
            timer.Start();
        }

        public void Dispose()
        {
            if (balloon != null) balloon.IsOpen = false;
            notifyIcon.Dispose();
        }
    }
}
