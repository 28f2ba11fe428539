// Plain stand-in for the Hardcodet tray-icon control for WPF (a third-party UI library that cannot
// be had here). Only what the project sets exists: the element, IconSource, TrayMouseDoubleClick and
// TrayPopup. The icon itself is a Windows Forms NotifyIcon showing the IconSource's .ico resource.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>A tray icon. It appears once the element is loaded and goes when the application
    /// shuts down. A double click raises TrayMouseDoubleClick; a right click opens TrayPopup, which
    /// closes again when one of its menu items is clicked.</summary>
    public class TaskbarIcon : FrameworkElement
    {
        public static readonly RoutedEvent TrayMouseDoubleClickEvent = EventManager.RegisterRoutedEvent("TrayMouseDoubleClick",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly DependencyProperty TrayPopupProperty = DependencyProperty.Register("TrayPopup",
            typeof(UIElement), typeof(TaskbarIcon), new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).popup.Child = (UIElement)e.NewValue));

        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register("IconSource",
            typeof(ImageSource), typeof(TaskbarIcon));

        readonly Popup popup = new Popup { Placement = PlacementMode.MousePoint, StaysOpen = false };
        System.Windows.Forms.NotifyIcon icon;

        public TaskbarIcon()
        {
            // The popup is a logical child, so the menu inside inherits the window's DataContext.
            AddLogicalChild(popup);
            popup.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((s, e) => popup.IsOpen = false));
            Loaded += (s, e) => ShowIcon();
        }

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add { AddHandler(TrayMouseDoubleClickEvent, value); }
            remove { RemoveHandler(TrayMouseDoubleClickEvent, value); }
        }

        public ImageSource IconSource
        {
            get { return (ImageSource)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        public UIElement TrayPopup
        {
            get { return (UIElement)GetValue(TrayPopupProperty); }
            set { SetValue(TrayPopupProperty, value); }
        }

        protected override IEnumerator LogicalChildren => new object[] { popup }.GetEnumerator();

        void ShowIcon()
        {
            if (icon != null)
                return;
            icon = new System.Windows.Forms.NotifyIcon { Visible = true, Icon = IconSource == null ? System.Drawing.SystemIcons.Application
                : new System.Drawing.Icon(Application.GetResourceStream(new System.Uri(IconSource.ToString())).Stream) };
            icon.MouseDoubleClick += (s, e) => RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
            icon.MouseUp += (s, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Right && popup.Child != null)
                    popup.IsOpen = true;
            };
            Dispatcher.ShutdownStarted += (s, e) => icon.Dispose();
        }
    }
}
