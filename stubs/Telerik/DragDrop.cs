// Plain stand-in for Telerik UI for WPF (a third-party UI library that cannot be had here):
// the drag-and-drop managers. Built on WPF's own DragDrop; only the members the project uses exist.
using System;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.DragDrop.Behaviors;

namespace Telerik.Windows.Controls.DragDrop
{
    public enum DragExecutionMode
    {
        Default,
        Compatibility,
    }

    /// <summary>Only holds the setting; this stand-in has one way of dragging.</summary>
    public static class RadDragAndDropManager
    {
        public static DragExecutionMode ExecutionMode { get; set; }
    }
}

namespace Telerik.Windows.DragDrop.Behaviors
{
    /// <summary>Data carried by a drag, keyed by format.</summary>
    public interface IDragPayload
    {
        void SetData(string format, object data);
    }

    public abstract class DataConverter { }
}

namespace Telerik.Windows.DragDrop
{
    public delegate void DragInitializeEventHandler(object sender, DragInitializeEventArgs e);

    public delegate void DragEventHandler(object sender, DragEventArgs e);

    public class DragInitializeEventArgs : RoutedEventArgs
    {
        internal DragInitializeEventArgs(RoutedEvent routedEvent, object originalSource) : base(routedEvent, originalSource) { }

        public DragDropEffects AllowedEffects { get; set; }

        /// <summary>What is dragged; a drag starts only when a handler sets it.</summary>
        public object Data { get; set; }

        /// <summary>Kept only; this stand-in draws no drag visual.</summary>
        public object DragVisual { get; set; }
    }

    /// <summary>A drop, wrapping WPF's drop arguments.</summary>
    public class DragEventArgs : RoutedEventArgs
    {
        readonly System.Windows.DragEventArgs inner;

        internal DragEventArgs(RoutedEvent routedEvent, System.Windows.DragEventArgs inner) : base(routedEvent, inner.OriginalSource)
        {
            this.inner = inner;
        }

        /// <summary>The dropped System.Windows.DataObject.</summary>
        public object Data => inner.Data;

        public Point GetPosition(IInputElement relativeTo) => inner.GetPosition(relativeTo);
    }

    public class GiveFeedbackEventArgs : RoutedEventArgs
    {
        public void SetCursor(Cursor cursor) => Mouse.SetCursor(cursor);
    }

    public static class DragDropPayloadManager
    {
        /// <summary>A payload that is dragged as a System.Windows.DataObject holding the given keys.</summary>
        public static IDragPayload GeneratePayload(DataConverter converter) => new DataObjectPayload();
    }

    sealed class DataObjectPayload : IDragPayload
    {
        internal readonly DataObject Data = new DataObject();

        public void SetData(string format, object data) => Data.SetData(format, data);
    }

    /// <summary>A drag starts on a mouse move (left button down, past the system drag distance) over
    /// an element with AllowDrag=true: DragInitialize bubbles from it, and if a handler set Data,
    /// WPF's DoDragDrop runs; IsDragInProgress is true until it returns. WPF's Drop is re-raised as a
    /// bubbling Drop carrying a DragEventArgs.</summary>
    public static class DragDropManager
    {
        static readonly RoutedEvent DragInitializeEvent = EventManager.RegisterRoutedEvent("DragInitialize",
            RoutingStrategy.Bubble, typeof(DragInitializeEventHandler), typeof(DragDropManager));

        static readonly RoutedEvent DropEvent = EventManager.RegisterRoutedEvent("Drop",
            RoutingStrategy.Bubble, typeof(DragEventHandler), typeof(DragDropManager));

        public static readonly DependencyProperty AllowDragProperty = DependencyProperty.RegisterAttached("AllowDrag",
            typeof(bool), typeof(DragDropManager), new PropertyMetadata(false, OnAllowDragChanged));

        static UIElement pressed;
        static Point pressedAt;
        static System.Windows.DragEventArgs lastDrop;

        static DragDropManager()
        {
            EventManager.RegisterClassHandler(typeof(UIElement), System.Windows.DragDrop.DropEvent,
                new System.Windows.DragEventHandler(OnWpfDrop));
        }

        public static bool IsDragInProgress { get; private set; }

        public static bool GetAllowDrag(DependencyObject element) => (bool)element.GetValue(AllowDragProperty);

        public static void SetAllowDrag(DependencyObject element, bool value) => element.SetValue(AllowDragProperty, value);

        public static void AddDragInitializeHandler(DependencyObject element, DragInitializeEventHandler handler) =>
            ((UIElement)element).AddHandler(DragInitializeEvent, handler);

        public static void RemoveDragInitializeHandler(DependencyObject element, DragInitializeEventHandler handler) =>
            ((UIElement)element).RemoveHandler(DragInitializeEvent, handler);

        public static void AddDropHandler(DependencyObject element, DragEventHandler handler) =>
            ((UIElement)element).AddHandler(DropEvent, handler);

        public static void RemoveDropHandler(DependencyObject element, DragEventHandler handler) =>
            ((UIElement)element).RemoveHandler(DropEvent, handler);

        static void OnAllowDragChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
                return;
            element.PreviewMouseLeftButtonDown -= OnMouseDown;
            element.PreviewMouseMove -= OnMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += OnMouseDown;
                element.PreviewMouseMove += OnMouseMove;
            }
        }

        static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            pressed = (UIElement)sender;
            pressedAt = e.GetPosition(pressed);
        }

        static void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (sender != pressed || e.LeftButton != MouseButtonState.Pressed || IsDragInProgress)
                return;
            Vector moved = e.GetPosition(pressed) - pressedAt;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            pressed = null;

            var args = new DragInitializeEventArgs(DragInitializeEvent, e.OriginalSource);
            ((UIElement)sender).RaiseEvent(args);
            if (args.Data == null)
                return;
            object data = (args.Data as DataObjectPayload)?.Data ?? args.Data;
            IsDragInProgress = true;
            try
            {
                System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, data, args.AllowedEffects);
            }
            finally
            {
                IsDragInProgress = false;
            }
        }

        // A class handler runs on every element of the route; the Drop is raised once, from the first.
        static void OnWpfDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (e == lastDrop)
                return;
            lastDrop = e;
            ((UIElement)sender).RaiseEvent(new DragEventArgs(DropEvent, e));
        }
    }
}
