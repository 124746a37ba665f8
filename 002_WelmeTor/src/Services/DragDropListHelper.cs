using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace WelmeTor.Services;

/// <summary>
/// Attached-free helper that wires up drag-and-drop reordering for a ListBox
/// backed by an ObservableCollection. Drag starts on a mouse-down on the row's
/// drag handle (a TextBlock tagged "DragHandle"). The actual drag only begins
/// after a small movement so single-click selection still works.
/// </summary>
public class DragDropListHelper<T> where T : class
{
    private readonly ListBox _listBox;
    private readonly ObservableCollection<T> _collection;
    private Point _dragStartPoint;
    private object? _dragItem;
    private DropIndicatorAdorner? _dropAdorner;

    public DragDropListHelper(ListBox listBox, ObservableCollection<T> collection)
    {
        _listBox = listBox;
        _collection = collection;
    }

    public void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (IsOnDragHandle(e))
        {
            _dragStartPoint = e.GetPosition(null);
            _dragItem = GetDataContextFromEvent(e);
        }
        else
        {
            _dragItem = null;
        }
    }

    public void OnPreviewMouseMove(MouseEventArgs e)
    {
        if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var currentPos = e.GetPosition(null);
        var diff = _dragStartPoint - currentPos;

        if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
            var data = new DataObject(typeof(T), _dragItem);
            DragDrop.DoDragDrop(_listBox, data, DragDropEffects.Move);
            _dragItem = null;
        }
    }

    public void OnDragOver(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(T)))
            return;

        ShowDropIndicator(e);
    }

    public void OnDragLeave(DragEventArgs e)
    {
        RemoveDropAdorner();
    }

    public void OnDrop(DragEventArgs e)
    {
        RemoveDropAdorner();
        if (!e.Data.GetDataPresent(typeof(T)))
            return;

        var data = (T)e.Data.GetData(typeof(T))!;
        var target = GetDataContextFromEvent(e) as T;
        if (data == target || target == null) return;

        int oldIndex = _collection.IndexOf(data);
        int newIndex = _collection.IndexOf(target);
        if (oldIndex < 0 || newIndex < 0) return;

        var item = GetListBoxItemFromEvent(e);
        if (item != null)
        {
            bool isTopHalf = e.GetPosition(item).Y < item.ActualHeight / 2;
            if (!isTopHalf) newIndex++;
            if (oldIndex < newIndex) newIndex--;
        }

        _collection.Move(oldIndex, newIndex);
    }

    private bool IsOnDragHandle(MouseEventArgs e)
    {
        // Check if the click originated on the drag handle TextBlock
        var element = e.OriginalSource as FrameworkElement;
        while (element != null && element != _listBox)
        {
            if (element is TextBlock tb && tb.Tag as string == "DragHandle")
                return true;
            element = VisualTreeHelper.GetParent(element) as FrameworkElement;
        }
        return false;
    }

    private object? GetDataContextFromEvent(RoutedEventArgs e)
    {
        var element = e.OriginalSource as FrameworkElement;
        while (element != null && element != _listBox)
        {
            if (element is ListBoxItem item)
                return item.DataContext;
            if (element.DataContext != null && element.DataContext != _listBox.DataContext)
                return element.DataContext;
            element = VisualTreeHelper.GetParent(element) as FrameworkElement;
        }
        return null;
    }

    private void ShowDropIndicator(DragEventArgs e)
    {
        var element = GetListBoxItemFromEvent(e);
        if (element == null) return;

        var posInItem = e.GetPosition(element);
        double halfHeight = element.ActualHeight / 2;
        bool isTopHalf = posInItem.Y < halfHeight;

        // Translate the adorner position to the ListBox coordinate space
        double yInList = element.TranslatePoint(
            new Point(0, isTopHalf ? 0 : element.ActualHeight),
            _listBox).Y;

        var layer = AdornerLayer.GetAdornerLayer(_listBox);
        if (layer == null) return;

        // Reuse existing adorner by updating its position, or create a new one
        if (_dropAdorner != null && _dropAdorner.AdornedElement == _listBox)
        {
            _dropAdorner.UpdatePosition(yInList);
            return;
        }

        RemoveDropAdorner();
        _dropAdorner = new DropIndicatorAdorner(_listBox, yInList);
        layer.Add(_dropAdorner);
    }

    private void RemoveDropAdorner()
    {
        if (_dropAdorner != null)
        {
            var layer = AdornerLayer.GetAdornerLayer(_dropAdorner.AdornedElement);
            layer?.Remove(_dropAdorner);
            _dropAdorner = null;
        }
    }

    private ListBoxItem? GetListBoxItemFromEvent(RoutedEventArgs e)
    {
        var element = e.OriginalSource as FrameworkElement;
        while (element != null && element != _listBox)
        {
            if (element is ListBoxItem item)
                return item;
            element = VisualTreeHelper.GetParent(element) as FrameworkElement;
        }
        return null;
    }

    /// <summary>
    /// Attach this to the outer ScrollViewer's PreviewMouseWheel to ensure scroll
    /// events bubble up to the outer viewer — the ListBox captures them otherwise.
    /// </summary>
    public static void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Re-raise the wheel event so it bubbles up to the outer ScrollViewer
        e.Handled = true;
        var newEventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sender
        };
        ((UIElement)sender).RaiseEvent(newEventArgs);
    }
}

/// <summary>
/// Adorner that draws a horizontal blue line at the drop position above or below an item.
/// </summary>
public class DropIndicatorAdorner : Adorner
{
    private double _y;
    private readonly Pen _pen;

    public DropIndicatorAdorner(UIElement adornedElement, double y) : base(adornedElement)
    {
        _y = y;
        _pen = new Pen(new SolidColorBrush(Color.FromRgb(0, 120, 212)), 2.0);
        IsHitTestVisible = false;
    }

    public void UpdatePosition(double y)
    {
        _y = y;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = AdornedElement.RenderSize.Width;
        dc.DrawLine(_pen, new Point(0, _y), new Point(width, _y));
    }
}
