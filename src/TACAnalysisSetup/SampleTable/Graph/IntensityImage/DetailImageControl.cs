/*
 * A WPF control that draws the part of a large intensity image that is visible in a scrolled
 * viewport. The image comes from an IntensityImageDetailVM data context, is coloured by ColorMap
 * and is enlarged or shrunk by Scale. MeasureOverride reports the full scaled image size, and the
 * offset and viewport properties pick which part to draw. OnRender does a full redraw at most once
 * per DELAY window. Between full redraws it paints the last cached image with a "Loading" box and
 * starts a timer, and when the timer fires the next render draws in full. A left-button drag shows
 * a zoom rectangle in the adorner layer and raises ZoomRectCompleted when the button is released.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TACResources;
using TACResources.ColorScale;

namespace TACAnalysisSetup.SampleTable.Graph.IntensityImage
{
    public class DetailImageControl : Control
    {
        /// <summary>
        /// Time in milliseconds used both as the throttle window for full redraws and as the
        /// interval of the redraw timer.
        /// </summary>
        private const double DELAY = 500;
        public static readonly DependencyProperty ColorMapProperty =
            DependencyProperty.Register(
                    "ColorMap",
                    typeof(FloatColorMap),
                    typeof(DetailImageControl),
                    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Default of 0.001 shrinks the image heavily until a caller sets a scale; a change
        /// triggers a new measure, arrange and render.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty =
            DependencyProperty.Register(
                    "Scale",
            typeof(double),
            typeof(DetailImageControl),
            new FrameworkPropertyMetadata(0.001, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.Register(
                    "HorizontalOffset",
                    typeof(double),
                    typeof(DetailImageControl),
                    new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.Register(
                    "VerticalOffset",
                    typeof(double),
                    typeof(DetailImageControl),
                    new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ViewportWidthProperty =
            DependencyProperty.Register(
                    "ViewportWidth",
                    typeof(double),
                    typeof(DetailImageControl),
                    new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ViewportHeightProperty =
            DependencyProperty.Register(
                    "ViewportHeight",
                    typeof(double),
                    typeof(DetailImageControl),
                    new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public FloatColorMap ColorMap
        {
            get => (FloatColorMap)GetValue(ColorMapProperty);
            set => SetValue(ColorMapProperty, value);
        }

        public double Scale
        {
            get => (double)GetValue(ScaleProperty);
            set => SetValue(ScaleProperty, value);
        }

        public double HorizontalOffset
        {
            get => (double)GetValue(HorizontalOffsetProperty);
            set => SetValue(HorizontalOffsetProperty, value);
        }

        public double VerticalOffset
        {
            get => (double)GetValue(VerticalOffsetProperty);
            set => SetValue(VerticalOffsetProperty, value);
        }

        public double ViewportWidth
        {
            get => (double)GetValue(ViewportWidthProperty);
            set => SetValue(ViewportWidthProperty, value);
        }

        public double ViewportHeight
        {
            get => (double)GetValue(ViewportHeightProperty);
            set => SetValue(ViewportHeightProperty, value);
        }

        /// <summary>
        /// Ignores the constraint and reports the whole image at the current scale, for example
        /// CELWidth 2000 at Scale 0.5 gives a width of 1000; without a view model the size is zero.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            IntensityImageDetailVM img = DataContext as IntensityImageDetailVM;
            if (img == null) return new Size(0, 0);
            return new Size(img.CELWidth * Scale, img.CELHeight * Scale);
        }

        /// <summary>
        /// MinValue makes the first render's elapsed-time check pass, so the first render is always
        /// a full draw.
        /// </summary>
        private DateTime _lastDrawTime = DateTime.MinValue;
        private DispatcherTimer _timer;
        /// <summary>
        /// The last image built by Draw, reused by throttled renders; Draw sets it to null before
        /// it builds a new one.
        /// </summary>
        private ImageSource _cachedImage;
        private readonly FormattedText _loadingText;
        private bool _isDragging;
        private ZoomRectAdorner _adorner;
        /// <summary>
        /// (-1, -1) means no left-button press has been recorded, and OnMouseMove checks for it
        /// before it starts a drag.
        /// </summary>
        private Point _dragStart = new Point(-1, -1);

        public DetailImageControl()
        {
            // The timer runs OnTimerTick on this control's dispatcher at Render priority.
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(DELAY), DispatcherPriority.Render, OnTimerTick, Dispatcher);
            // The text is built once, with the font family, style, weight and stretch the control
            // has at construction, at size 30 in white.
            _loadingText = new FormattedText("Loading", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), 30, Brushes.White);
        }

        /// <summary>
        /// The setter detaches the previous adorner from the adorner layer before it attaches the
        /// new one, so at most one zoom rectangle is shown; null only removes it, and nothing
        /// happens when no adorner layer is found.
        /// </summary>
        private ZoomRectAdorner ZoomAdorner
        {
            get => _adorner;
            set
            {
                if (_adorner != null)
                {
                    var adornerLayer = AdornerLayer.GetAdornerLayer(this);
                    adornerLayer?.Remove(_adorner);
                }
                _adorner = value;
                if (_adorner != null)
                {
                    var adornerLayer = AdornerLayer.GetAdornerLayer(this);
                    adornerLayer?.Add(_adorner);
                }
            }
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            e.Handled = true;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var mouse = e.GetPosition(this);
                if (!_isDragging)
                {
                    // A drag starts only after a recorded press and a move of at least the system
                    // minimum drag distance on either axis. It also needs mouse capture, so moves
                    // outside the control keep updating the rectangle.
                    if (_dragStart.X != -1 && _dragStart.Y != -1 &&
                        (Math.Abs(mouse.X - _dragStart.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                         Math.Abs(mouse.Y - _dragStart.Y) >= SystemParameters.MinimumVerticalDragDistance))
                    {
                        if (CaptureMouse())
                        {
                            _isDragging = true;
                            ZoomAdorner = new ZoomRectAdorner(this);
                            // Rect(Point, Point) normalises its corners, so dragging up or to the
                            // left still gives a positive width and height.
                            ZoomAdorner.Rect = new Rect(_dragStart, mouse);
                        }
                    }
                }
                else if (ZoomAdorner != null)
                {
                    ZoomAdorner.Rect = new Rect(_dragStart, mouse);
                }
            }
            else if (_isDragging)
            {
                // The button was released without a button-up reaching this control, so the drag
                // is cancelled and no ZoomRectCompleted is raised.
                _isDragging = false;
                _dragStart = new Point(-1, -1);
                ZoomAdorner = null;
                ReleaseMouseCapture();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Only records where the press happened; the drag itself begins in OnMouseMove once
            // the pointer has moved far enough.
            _dragStart = e.GetPosition(this);
            base.OnMouseDown(e);
        }

        /// <summary>
        /// A bubbling event; its handlers get the final zoom rectangle, in this control's
        /// coordinates, as the Source of the args.
        /// </summary>
        public static readonly RoutedEvent ZoomRectCompletedEvent = EventManager.RegisterRoutedEvent(
            "ZoomRectCompleted", RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(DetailImageControl));
        public event RoutedEventHandler ZoomRectCompleted
        {
            add { AddHandler(ZoomRectCompletedEvent, value); }
            remove { RemoveHandler(ZoomRectCompletedEvent, value); }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            e.Handled = true;
            // A click without a drag never sets _isDragging, so it raises no event.
            if (_isDragging)
            {
                if (ZoomAdorner != null)
                {
                    RaiseEvent(new RoutedEventArgs(ZoomRectCompletedEvent, ZoomAdorner.Rect));
                }
                _isDragging = false;
                _dragStart = new Point(-1, -1);
                ZoomAdorner = null;
                ReleaseMouseCapture();
            }
            base.OnMouseLeftButtonUp(e);
        }

        /// <summary>
        /// Fires once per start: it stops itself and resets _lastDrawTime so that the render it
        /// requests passes the elapsed-time check and calls Draw.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            _timer.Stop();
            _lastDrawTime = DateTime.MinValue;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            try
            {
                var now = DateTime.Now;

                // Renders that come within DELAY of the last full draw, such as during a fast
                // scroll, skip the costly image build and fall to the placeholder branch.
                if ((now - _lastDrawTime).TotalMilliseconds > DELAY)
                {
                    if (_timer.IsEnabled)
                        _timer.Stop();

                    Draw(drawingContext);
                }
                else
                {
                    _timer.Start();

                    // The cached image was cut for the earlier offsets, but it is placed at the
                    // current ones, so it can be out of place until the timer forces a full draw.
                    if (_cachedImage != null) drawingContext.DrawImage(_cachedImage,
                        new Rect(HorizontalOffset, VerticalOffset, _cachedImage.Width, _cachedImage.Height));

                    // The box is centred in the control when the viewport covers it. Otherwise it
                    // is centred in the visible part: HorizontalOffset 300, ViewportWidth 400 and
                    // ActualWidth 1000 give x = 500, so the 200-wide box spans 400 to 600.
                    var x = ViewportWidth >= ActualWidth ? ActualWidth / 2 : HorizontalOffset + ViewportWidth / 2;
                    var y = ViewportHeight >= ActualHeight ? ActualHeight / 2 : VerticalOffset + ViewportHeight / 2;

                    drawingContext.DrawRectangle(
                        ResourceUtils.ToBrush(ResourceUtils.GetAlphaColor(System.Windows.Media.Colors.Black, 0.5)), null,
                        new Rect(x - 100, y - 100,
                            200, 200));
                    drawingContext.DrawText(_loadingText, new Point(x - _loadingText.Width / 2, y - _loadingText.Height / 2));
                }
            }
            catch { }
        }

        private void Draw(DrawingContext drawingContext)
        {
            // The cache and the timestamp are reset before the early returns, so even a draw that
            // produces nothing starts a new throttle window.
            _cachedImage = null;
            _lastDrawTime = DateTime.Now;

            var img = DataContext as IntensityImageDetailVM;
            var colorMap = ColorMap;
            double scale = Scale;

            if (img == null || colorMap == null || scale <= 0) return;
            var scaledWidth = scale * img.CELWidth;
            var scaledHeight = scale * img.CELHeight;

            // Converts scrolled control units to source pixels, which comes to HorizontalOffset /
            // Scale: at Scale 0.5 with CELWidth 2000, an offset of 200 becomes source column 400,
            // and a ViewportWidth of 300 becomes 600 source columns.
            var xOffset = (int)Math.Round((HorizontalOffset / scaledWidth) * img.CELWidth);
            var yOffset = (int)Math.Round((VerticalOffset / scaledHeight) * img.CELHeight);

            var renderWidth = (int)Math.Round((ViewportWidth / scaledWidth) * img.CELWidth);
            var renderHeight = (int)Math.Round((ViewportHeight / scaledHeight) * img.CELHeight);

            // Clips the region to the image edge: with xOffset 1800 and CELWidth 2000, renderWidth
            // 600 is cut to 200.
            if (xOffset + renderWidth > img.CELWidth) renderWidth = img.CELWidth - xOffset;

            if (yOffset + renderHeight > img.CELHeight) renderHeight = img.CELHeight - yOffset;

            // The target pixel size of the region; in the example above 600 source columns at
            // Scale 0.5 give 300.
            var scaledRenderWidth = (int)Math.Round(renderWidth * scale);
            var scaledRenderHeight = (int)Math.Round(renderHeight * scale);

            // Nothing is drawn when the viewport lies past the image or rounds down to zero
            // pixels.
            if (renderWidth <= 0 || renderHeight <= 0 ||
                scaledRenderWidth <= 0 || scaledRenderHeight <= 0)
            {
                return;
            }


            var image = ImageVM.CreateImageSource(ImageVM.GetViewport(img.AllData, img.CELWidth, img.CELHeight, renderWidth,
                renderHeight, xOffset, yOffset, scaledRenderWidth, scaledRenderHeight), ColorMap);

            _cachedImage = image;

            // Drawn at the scroll offsets so that the image lands in the visible part of the
            // full-size control.
            drawingContext.DrawImage(image, new Rect(HorizontalOffset, VerticalOffset, image.Width, image.Height));
        }
    }
}
