// Stand-in for GongSolutions.Wpf.DragDrop: the drag and drop interfaces and an attached drag source that starts a WPF drag and asks its handler.
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    internal static class NamespacePlaceholder { }
}

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDragInfo
    {
        object Data { get; set; }
        DragDropEffects Effects { get; set; }
        IEnumerable SourceItems { get; }
    }

    public interface IDropInfo
    {
        object Data { get; }
        object TargetItem { get; }
        IDragInfo DragInfo { get; }
        DragDropEffects Effects { get; set; }
    }

    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public interface IDragSource
    {
        void StartDrag(IDragInfo dragInfo);
        bool CanStartDrag(IDragInfo dragInfo);
        void Dropped(IDropInfo dropInfo);
        void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo);
        void DragCancelled();
        bool TryCatchOccurredException(Exception exception);
    }

    public enum EventType
    {
        None
    }

    /// <summary>
    /// A drop on a WPF drag event: Data is what a drag started here carries (else the drag info's
    /// data, else the event's data object) and TargetItem the data item of the container under the pointer.
    /// </summary>
    public class DropInfo : IDropInfo
    {
        public DropInfo(object sender, DragEventArgs e, IDragInfo dragInfo, EventType eventType)
        {
            DragInfo = dragInfo;
            Effects = e.Effects;
            Data = e.Data.GetDataPresent(DragDrop.DataFormat.Name) ? e.Data.GetData(DragDrop.DataFormat.Name) : dragInfo?.Data ?? e.Data;
            if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(null, source) is FrameworkElement container)
                TargetItem = container.DataContext;
        }

        public object Data { get; }
        public object TargetItem { get; }
        public IDragInfo DragInfo { get; }
        public DragDropEffects Effects { get; set; }
    }

    public static class DragDrop
    {
        /// <summary>The format under which a drag started here carries its data.</summary>
        public static DataFormat DataFormat { get; } = DataFormats.GetDataFormat("GongSolutions.Wpf.DragDrop");

        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop),
                new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty DragHandlerProperty =
            DependencyProperty.RegisterAttached("DragHandler", typeof(IDragSource), typeof(DragDrop));

        private static Point? _dragStart;

        public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);

        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);

        public static IDragSource GetDragHandler(UIElement target) => (IDragSource)target.GetValue(DragHandlerProperty);

        public static void SetDragHandler(UIElement target, IDragSource value) => target.SetValue(DragHandlerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= OnMouseDown;
            element.PreviewMouseMove -= OnMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += OnMouseDown;
                element.PreviewMouseMove += OnMouseMove;
            }
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e) =>
            _dragStart = e.GetPosition((IInputElement)sender);

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            var element = (UIElement)sender;
            if (_dragStart == null || e.LeftButton != MouseButtonState.Pressed)
            {
                _dragStart = null;
                return;
            }
            Vector moved = e.GetPosition(element) - _dragStart.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            _dragStart = null;

            IDragSource handler = GetDragHandler(element);
            if (handler == null)
                return;
            var dragInfo = new DragInfo { SourceItems = SelectedItems(sender) };
            try
            {
                if (!handler.CanStartDrag(dragInfo))
                    return;
                handler.StartDrag(dragInfo);
                if (dragInfo.Data == null || dragInfo.Effects == DragDropEffects.None)
                    return;
                DragDropEffects result = System.Windows.DragDrop.DoDragDrop(element,
                    new DataObject(DataFormat.Name, dragInfo.Data), dragInfo.Effects);
                if (result == DragDropEffects.None)
                    handler.DragCancelled();
                handler.DragDropOperationFinished(result, dragInfo);
            }
            catch (Exception ex) when (handler.TryCatchOccurredException(ex))
            {
            }
        }

        private static IEnumerable SelectedItems(object source)
        {
            switch (source)
            {
                case MultiSelector multi: return multi.SelectedItems.Cast<object>().ToList();
                case ListBox list: return list.SelectedItems.Cast<object>().ToList();
                case Selector single: return single.SelectedItem == null ? null : new[] { single.SelectedItem };
                case TreeView tree: return tree.SelectedItem == null ? null : new[] { tree.SelectedItem };
                default: return null;
            }
        }

        private sealed class DragInfo : IDragInfo
        {
            public object Data { get; set; }
            public DragDropEffects Effects { get; set; }
            public IEnumerable SourceItems { get; set; }
        }
    }
}
