using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Slicinator;

/// <summary>
/// Transparent, topmost window covering one display where the user drags or resizes a capture
/// region. _region is kept relative to the window's top-left corner; RegionChanged reports it in
/// screen coordinates with even position and size.
/// </summary>
public sealed class CustomRegionOverlay : Window
{
    /// <summary>
    /// Smallest width and height a drag can produce, unless the window itself is smaller.
    /// </summary>
    private const double MinRegionSize = 96;
    private const int GwlExStyle = -20;
    /// <summary>
    /// Tool-window extended style keeps the overlay out of the taskbar and the Alt+Tab list.
    /// </summary>
    private const int WsExToolWindow = 0x00000080;

    private readonly Canvas _canvas = new();
    private readonly System.Windows.Shapes.Rectangle _outline;
    private readonly List<Ellipse> _handles = [];
    private readonly Border _sizeLabel;
    private readonly TextBlock _sizeText;
    private System.Drawing.Rectangle _displayBounds;
    private Rect _region;
    private DragMode _dragMode;
    private System.Windows.Point _dragStart;
    private Rect _dragStartRegion;

    public CustomRegionOverlay()
    {
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.Manual;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowStyle = WindowStyle.None;

        _outline = new System.Windows.Shapes.Rectangle
        {
            Fill = System.Windows.Media.Brushes.Transparent,
            Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(79, 195, 247)),
            StrokeDashArray = [4, 3],
            StrokeDashCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeThickness = 2,
            Cursor = Cursors.SizeAll
        };
        _outline.MouseLeftButtonDown += (_, e) => BeginDrag(DragMode.Move, e);

        _sizeText = new TextBlock
        {
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(106, 220, 255)),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(8, 4, 8, 4)
        };
        _sizeLabel = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(232, 3, 7, 18)),
            CornerRadius = new CornerRadius(4),
            Child = _sizeText,
            IsHitTestVisible = false
        };

        _canvas.Children.Add(_outline);
        _canvas.Children.Add(_sizeLabel);
        AddHandle(DragMode.TopLeft, Cursors.SizeNWSE);
        AddHandle(DragMode.TopRight, Cursors.SizeNESW);
        AddHandle(DragMode.BottomLeft, Cursors.SizeNESW);
        AddHandle(DragMode.BottomRight, Cursors.SizeNWSE);

        Content = _canvas;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
    }

    public event EventHandler<System.Drawing.Rectangle>? RegionChanged;

    public void ShowRegion(System.Drawing.Rectangle displayBounds, System.Drawing.Rectangle region)
    {
        _displayBounds = displayBounds;
        Left = displayBounds.Left;
        Top = displayBounds.Top;
        Width = displayBounds.Width;
        Height = displayBounds.Height;
        // Converts the region to window-relative coordinates; negative offsets become 0 and sizes
        // are capped at the display size before ClampRegion fits it fully.
        _region = new Rect(
            Math.Max(0, region.Left - displayBounds.Left),
            Math.Max(0, region.Top - displayBounds.Top),
            Math.Min(displayBounds.Width, region.Width),
            Math.Min(displayBounds.Height, region.Height));
        ClampRegion();
        Render();
        if (!IsVisible)
        {
            Show();
        }
    }

    /// <summary>
    /// The native handle exists only from this point, so the extended style is applied here.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        var style = GetWindowLong(handle, GwlExStyle);
        SetWindowLong(handle, GwlExStyle, style | WsExToolWindow);
    }

    /// <summary>
    /// Handles must be added in the order TopLeft, TopRight, BottomLeft, BottomRight, because
    /// Render positions them by index.
    /// </summary>
    private void AddHandle(DragMode mode, Cursor cursor)
    {
        var handle = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(79, 195, 247)),
            StrokeThickness = 0,
            Cursor = cursor
        };
        handle.MouseLeftButtonDown += (_, e) => BeginDrag(mode, e);
        _handles.Add(handle);
        _canvas.Children.Add(handle);
    }

    private void BeginDrag(DragMode mode, MouseButtonEventArgs e)
    {
        _dragMode = mode;
        _dragStart = e.GetPosition(_canvas);
        _dragStartRegion = _region;
        // Capturing keeps MouseMove and MouseLeftButtonUp coming to this window even when the
        // pointer leaves the handle; Handled stops the press from bubbling further.
        CaptureMouse();
        e.Handled = true;
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        if (_dragMode == DragMode.None || !IsMouseCaptured)
        {
            return;
        }

        // Offsets are measured from the press point and applied to the region as it was then, so
        // clamping on one move never accumulates into the next.
        var point = e.GetPosition(_canvas);
        var dx = point.X - _dragStart.X;
        var dy = point.Y - _dragStart.Y;
        var next = _dragStartRegion;
        // A corner handle stops at the opposite edge, since Rect refuses a negative size;
        // ClampRegion then widens the region back to the minimum from the edge that stays put.
        if (_dragMode is not DragMode.Move)
        {
            dx = _dragMode is DragMode.TopLeft or DragMode.BottomLeft ? Math.Min(dx, next.Width) : Math.Max(dx, -next.Width);
            dy = _dragMode is DragMode.TopLeft or DragMode.TopRight ? Math.Min(dy, next.Height) : Math.Max(dy, -next.Height);
        }

        switch (_dragMode)
        {
            case DragMode.Move:
                next.X += dx;
                next.Y += dy;
                break;
            case DragMode.TopLeft:
                next.X += dx;
                next.Y += dy;
                next.Width -= dx;
                next.Height -= dy;
                break;
            case DragMode.TopRight:
                next.Y += dy;
                next.Width += dx;
                next.Height -= dy;
                break;
            case DragMode.BottomLeft:
                next.X += dx;
                next.Width -= dx;
                next.Height += dy;
                break;
            case DragMode.BottomRight:
                next.Width += dx;
                next.Height += dy;
                break;
        }

        _region = next;
        ClampRegion();
        Render();
        // Raised on every move; release raises it once more with the final rectangle.
        RegionChanged?.Invoke(this, ToScreenRectangle());
    }

    private void OnMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (_dragMode == DragMode.None)
        {
            return;
        }

        _dragMode = DragMode.None;
        ReleaseMouseCapture();
        RegionChanged?.Invoke(this, ToScreenRectangle());
    }

    private void ClampRegion()
    {
        // A left-side drag that goes under the minimum moves X back by the shortfall so the right
        // edge stays put. Example: X 100, width 96, left handle dragged +30 gives X 130, width 66;
        // delta 30 restores X 100, width 96.
        if (_region.Width < MinRegionSize)
        {
            var delta = MinRegionSize - _region.Width;
            if (_dragMode is DragMode.TopLeft or DragMode.BottomLeft)
            {
                _region.X -= delta;
            }

            _region.Width = MinRegionSize;
        }

        if (_region.Height < MinRegionSize)
        {
            var delta = MinRegionSize - _region.Height;
            if (_dragMode is DragMode.TopLeft or DragMode.TopRight)
            {
                _region.Y -= delta;
            }

            _region.Height = MinRegionSize;
        }

        // A left or top handle dragged past the display's edge gives up the part beyond it, so the
        // opposite edge stays put.
        if (_region.X < 0 && _dragMode is DragMode.TopLeft or DragMode.BottomLeft)
        {
            _region.Width += _region.X;
        }

        if (_region.Y < 0 && _dragMode is DragMode.TopLeft or DragMode.TopRight)
        {
            _region.Height += _region.Y;
        }

        // Position is clamped first, then the size is trimmed to what remains, so a window
        // narrower than MinRegionSize still yields a region that fits.
        _region.X = Math.Clamp(_region.X, 0, Math.Max(0, Width - _region.Width));
        _region.Y = Math.Clamp(_region.Y, 0, Math.Max(0, Height - _region.Height));
        _region.Width = Math.Min(_region.Width, Width - _region.X);
        _region.Height = Math.Min(_region.Height, Height - _region.Y);
    }

    private void Render()
    {
        Canvas.SetLeft(_outline, _region.X);
        Canvas.SetTop(_outline, _region.Y);
        _outline.Width = _region.Width;
        _outline.Height = _region.Height;

        SetHandle(_handles[0], _region.Left, _region.Top);
        SetHandle(_handles[1], _region.Right, _region.Top);
        SetHandle(_handles[2], _region.Left, _region.Bottom);
        SetHandle(_handles[3], _region.Right, _region.Bottom);

        var screenRect = ToScreenRectangle();
        _sizeText.Text = $"{screenRect.Width} x {screenRect.Height}";
        // Measuring gives DesiredSize for the new text now, before layout runs, so the label can
        // be centred inside the region.
        _sizeLabel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(_sizeLabel, _region.Left + (_region.Width - _sizeLabel.DesiredSize.Width) / 2);
        Canvas.SetTop(_sizeLabel, _region.Top + (_region.Height - _sizeLabel.DesiredSize.Height) / 2);
    }

    private static void SetHandle(Ellipse handle, double x, double y)
    {
        // Centres the 10-unit dot on the corner point.
        Canvas.SetLeft(handle, x - handle.Width / 2);
        Canvas.SetTop(handle, y - handle.Height / 2);
    }

    private System.Drawing.Rectangle ToScreenRectangle()
    {
        // Rounded, then made even: X 97.6 becomes 98; width 101 becomes 100. Width and height
        // never go below 2.
        var x = _displayBounds.Left + MakeEven((int)Math.Round(_region.X));
        var y = _displayBounds.Top + MakeEven((int)Math.Round(_region.Y));
        var width = Math.Max(2, MakeEven((int)Math.Round(_region.Width)));
        var height = Math.Max(2, MakeEven((int)Math.Round(_region.Height)));
        return new System.Drawing.Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Subtracts the remainder, rounding odd values toward zero: 7 gives 6, -3 gives -2.
    /// </summary>
    private static int MakeEven(int value) => value - (value % 2);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    private enum DragMode
    {
        None,
        Move,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
