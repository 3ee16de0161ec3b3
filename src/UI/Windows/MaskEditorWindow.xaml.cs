/*
 * Lets the user paint a per-pixel mask over a base image in four palette colours, using a brush,
 * an eraser or a colour-tolerance wand, and returns it as a preview, an edit mask, a colour guide
 * bitmap and per-colour prompts. Three parallel buffers hold the state: _maskPaint marks painted
 * pixels, _overlayPixels holds their BGRA palette colour, and _displayOverlayPixels is the
 * on-screen copy in which hidden colours are transparent. Brush strokes change the buffers and
 * schedule a throttled partial redraw, while wand and selection commands rewrite the whole buffers
 * and redraw at once. Zoom, scrolling and the navigator thumbnail share workspace coordinates, in
 * which the image sits inset by _workspaceMargin. RestoreState can reload an earlier guide and
 * prompts after construction, and OnApplyClick builds Result before closing with a true dialog
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using MelneTo.Services;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Rectangle = System.Drawing.Rectangle;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingColor = System.Drawing.Color;

namespace MelneTo.UI.Windows
{
    public partial class MaskEditorWindow : Window
    {
        /// <summary>
        /// Draw paints the selected colour and Erase clears any colour. Wand selects base-image
        /// pixels by colour on click instead of painting. Holding Alt in Draw mode erases while it
        /// is held.
        /// </summary>
        private enum ToolMode
        {
            Draw,
            Erase,
            Wand
        }

        /// <summary>
        /// Cursor ring colours for drawing and erasing. The fill brushes use alpha 34 so the image
        /// stays visible under the ring, and they are frozen so the static instances can be shared.
        /// </summary>
        private static readonly SolidColorBrush DrawCursorStrokeBrush = CreateFrozenBrush(220, 230, 245);
        private static readonly SolidColorBrush DrawCursorFillBrush = CreateFrozenBrush(255, 255, 255, 34);
        private static readonly SolidColorBrush EraseCursorStrokeBrush = CreateFrozenBrush(255, 153, 153);
        private static readonly SolidColorBrush EraseCursorFillBrush = CreateFrozenBrush(255, 90, 90, 34);

        private readonly BitmapSource _baseImage;
        /// <summary>
        /// The base image as tightly packed BGRA bytes, indexed as (y * _width + x) * 4. The wand
        /// compares against these colours and never against the painted overlay.
        /// </summary>
        private readonly byte[] _basePixels;
        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// The painted colour of each pixel as BGRA, in the same layout as _basePixels. A painted
        /// pixel holds a palette colour with alpha 255; an unpainted pixel holds zeros.
        /// </summary>
        private readonly byte[] _overlayPixels;
        /// <summary>
        /// A scratch copy of _overlayPixels that is the buffer actually written to the bitmap.
        /// Pixels of hidden colours get alpha 0 here, while _overlayPixels keeps their colour.
        /// </summary>
        private readonly byte[] _displayOverlayPixels;
        /// <summary>
        /// One byte per pixel: 0 for unpainted and 255 for painted. Every method that changes it
        /// also changes the matching pixel in _overlayPixels.
        /// </summary>
        private readonly byte[] _maskPaint;
        /// <summary>
        /// Shared by the editor image and the navigator image, so one WritePixels call updates both
        /// views.
        /// </summary>
        private readonly WriteableBitmap _overlayBitmap;
        private readonly ScaleTransform _zoomTransform = new ScaleTransform(1.0, 1.0);
        /// <summary>
        /// Coalesces brush redraws to at most one per 16 ms tick while the mouse is moving.
        /// </summary>
        private readonly DispatcherTimer _overlayRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        /// <summary>
        /// An empty border around the image on the workspace canvas, so the image edge can be
        /// scrolled away from the viewport edge. Its size is set in the constructor.
        /// </summary>
        private readonly double _workspaceMargin;
        private readonly double _workspaceWidth;
        private readonly double _workspaceHeight;

        private bool _isPainting;
        private bool _isPanning;
        private bool _isNavigatorDragging;
        private bool _updatingBrushUi;
        private bool _updatingModeUi;
        private double _zoom = 1.0;
        /// <summary>
        /// One flag per palette index: 0 red, 1 green, 2 blue, 3 yellow. Only colours flagged here
        /// produce an instruction in BuildInstructions.
        /// </summary>
        private readonly bool[] _usedColors = new bool[4];
        private ToolMode _toolMode = ToolMode.Draw;
        private bool _wandSubtractMode;
        private int _selectedColorIndex;
        private Point _panStartPoint;
        private double _panStartHorizontalOffset;
        private double _panStartVerticalOffset;
        private bool _hasLastPaintPoint;
        private Point _lastPaintPoint;
        /// <summary>
        /// Counts deferred FitToViewport attempts made while the viewport has no size yet. The
        /// count is capped at 12.
        /// </summary>
        private int _fitRetryCount;
        /// <summary>
        /// False until the constructor finishes. RefreshOverlayBitmap, RestoreState and the colour
        /// visibility handler do nothing before then.
        /// </summary>
        private bool _isUiReady;
        /// <summary>
        /// Pending-refresh state. FlushOverlayRefresh reads it and resets it after each flush.
        /// </summary>
        private bool _overlayRefreshPending;
        private bool _statusRefreshPending;
        private bool _overlayForceFullRefresh;
        /// <summary>
        /// Inclusive pixel bounds of the region changed since the last flush, merged by
        /// ScheduleOverlayRefresh.
        /// </summary>
        private int _dirtyMinX;
        private int _dirtyMinY;
        private int _dirtyMaxX;
        private int _dirtyMaxY;
        /// <summary>
        /// Running count of painted pixels. PaintAt keeps it in step, and it is recounted from
        /// _maskPaint after bulk changes.
        /// </summary>
        private int _paintedPixelsCount;
        /// <summary>
        /// One flag per palette index. A hidden colour stays in the mask and in the result, but is
        /// drawn transparent on screen.
        /// </summary>
        private readonly bool[] _visibleColors = { true, true, true, true };
        /// <summary>
        /// Heights in device-independent units for the prompt text boxes. A collapsed box has a
        /// fixed height; an expanded box is clamped between the two bounds.
        /// </summary>
        private const double PromptCollapsedHeight = 30.0;
        private const double PromptExpandedMinHeight = 58.0;
        private const double PromptExpandedMaxHeight = 170.0;

        /// <summary>
        /// Null until Apply succeeds. It then holds the bitmaps and instructions built from the
        /// final mask.
        /// </summary>
        public MaskEditorResult Result { get; private set; }

        /// <summary>
        /// InitializeComponent must run first, because the rest of the constructor uses the named
        /// elements. The buffers are sized from the image's pixel dimensions, each clamped to at
        /// least 1.
        /// </summary>
        public MaskEditorWindow(BitmapSource baseImage)
        {
            InitializeComponent();
            RhinoThemeService.Apply(this);
            Loc.AutoLocalize(this);

            _baseImage = baseImage ?? throw new ArgumentNullException(nameof(baseImage));
            _width = Math.Max(1, _baseImage.PixelWidth);
            _height = Math.Max(1, _baseImage.PixelHeight);
            // Both BGRA buffers use 4 bytes per pixel and _maskPaint uses 1. A 1000 by 800 image
            // takes 3,200,000 bytes for each BGRA buffer and 800,000 for the mask.
            _overlayPixels = new byte[_width * _height * 4];
            _displayOverlayPixels = new byte[_width * _height * 4];
            _maskPaint = new byte[_width * _height];
            _basePixels = BuildBasePixelsBgra(_baseImage);
            _overlayBitmap = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Bgra32, null);
            // The margin is the larger of 36 and 6% of the longer side. For a 2000-pixel-wide
            // image that is 120, which makes the workspace 2240 wide.
            _workspaceMargin = Math.Max(36, Math.Max(_width, _height) * 0.06);
            _workspaceWidth = _width + _workspaceMargin * 2;
            _workspaceHeight = _height + _workspaceMargin * 2;

            PaintSurfaceHost.Width = _width;
            PaintSurfaceHost.Height = _height;
            WorkspaceCanvas.Width = _workspaceWidth;
            WorkspaceCanvas.Height = _workspaceHeight;
            // Zoom is applied as a layout transform, so the scroll viewer's extent grows with zoom
            // and scroll offsets are in zoomed units.
            WorkspaceCanvas.LayoutTransform = _zoomTransform;
            Canvas.SetLeft(PaintSurfaceHost, _workspaceMargin);
            Canvas.SetTop(PaintSurfaceHost, _workspaceMargin);

            BaseImage.Source = _baseImage;
            BaseImage.Width = _width;
            BaseImage.Height = _height;
            OverlayImage.Source = _overlayBitmap;
            OverlayImage.Width = _width;
            OverlayImage.Height = _height;
            CursorOverlayCanvas.Width = _width;
            CursorOverlayCanvas.Height = _height;
            NavigatorBaseImage.Source = _baseImage;
            NavigatorOverlayImage.Source = _overlayBitmap;
            NavigatorGrid.Width = _width;
            NavigatorGrid.Height = _height;

            BrushSizeSlider.ValueChanged += OnBrushSliderChanged;
            _overlayRefreshTimer.Tick += OnOverlayRefreshTimerTick;
            UpdateBrushLabel();
            // Called with the current value as both old and new value, only to fill the wand
            // labels before any slider has changed.
            OnWandToleranceChanged(this, new RoutedPropertyChangedEventArgs<double>(WandToleranceSlider.Value, WandToleranceSlider.Value));
            OnWandFeatherChanged(this, new RoutedPropertyChangedEventArgs<double>(WandFeatherSlider.Value, WandFeatherSlider.Value));
            SetToolMode(ToolMode.Draw);
            // _isUiReady is still false at this point, so this call returns without drawing.
            RefreshOverlayBitmap(forceFull: true);

            InitializePromptEditors();
            Loaded += OnWindowLoaded;
            // Set last, so the guards that check it pass only once every buffer and control above
            // exists.
            _isUiReady = true;
        }

        /// <summary>
        /// Rebuilds the mask from a guide bitmap and the prompt boxes from instructions, replacing
        /// everything painted so far. A null guide leaves the mask empty, and null instructions
        /// clear all four prompts.
        /// </summary>
        public void RestoreState(Bitmap guideImage, IReadOnlyList<MaskColorInstruction> instructions)
        {
            if (!_isUiReady) return;

            try
            {
                Array.Clear(_maskPaint, 0, _maskPaint.Length);
                Array.Clear(_overlayPixels, 0, _overlayPixels.Length);
                Array.Clear(_usedColors, 0, _usedColors.Length);

                if (guideImage != null)
                {
                    // EnsureBitmapSize returns a new bitmap in every case, so disposing it here
                    // leaves the caller's guideImage intact.
                    using (var sizedGuide = EnsureBitmapSize(guideImage, _width, _height))
                    {
                        // Locking as Format32bppArgb lays the bytes out in memory as B, G, R, A,
                        // the same order the overlay uses.
                        BitmapData data = sizedGuide.LockBits(
                            new Rectangle(0, 0, sizedGuide.Width, sizedGuide.Height),
                            ImageLockMode.ReadOnly,
                            PixelFormat.Format32bppArgb);
                        try
                        {
                            int stride = data.Stride;
                            // The stride can exceed _width * 4, so rows are read at y * stride
                            // rather than y * _width * 4.
                            byte[] bgra = new byte[stride * sizedGuide.Height];
                            Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);

                            for (int y = 0; y < _height; y++)
                            {
                                int row = y * stride;
                                int pixelBase = y * _width;
                                for (int x = 0; x < _width; x++)
                                {
                                    int src = row + x * 4;
                                    byte b = bgra[src];
                                    byte g = bgra[src + 1];
                                    byte r = bgra[src + 2];
                                    byte a = bgra[src + 3];

                                    // Transparent pixels and near-black pixels (all channels below
                                    // 10) count as unpainted. This skips the black background of a
                                    // guide made by BuildGuideBitmap and dark edges produced by
                                    // resampling.
                                    if (a == 0) continue;
                                    if (r < 10 && g < 10 && b < 10) continue;

                                    // Every other pixel snaps to the nearest palette colour, so
                                    // colours blurred by resizing still map to one of the four. A
                                    // guide made by BuildGuideBitmap maps back exactly.
                                    int colorIndex = GetNearestColorIndex(r, g, b);
                                    var color = GetColorForIndex(colorIndex);
                                    int pixelIndex = pixelBase + x;
                                    int dst = pixelIndex * 4;
                                    _overlayPixels[dst] = color.B;
                                    _overlayPixels[dst + 1] = color.G;
                                    _overlayPixels[dst + 2] = color.R;
                                    _overlayPixels[dst + 3] = 255;
                                    _maskPaint[pixelIndex] = 255;
                                    _usedColors[colorIndex] = true;
                                }
                            }
                        }
                        finally
                        {
                            sizedGuide.UnlockBits(data);
                        }
                    }
                }

                if (instructions != null)
                {
                    string redPrompt = string.Empty, greenPrompt = string.Empty, bluePrompt = string.Empty, yellowPrompt = string.Empty;
                    foreach (var ins in instructions)
                    {
                        string prompt = (ins?.Prompt ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(prompt)) continue;
                        // Matching uses ColorHex unless it is null, then ColorName, by substring of
                        // the palette hex or Spanish colour name. If a colour appears more than
                        // once, the last non-empty prompt wins.
                        var colorKey = (ins?.ColorHex ?? ins?.ColorName ?? string.Empty).Trim().ToLowerInvariant();
                        // Keys are compared after ToLowerInvariant, so "#E14C4C" as written by
                        // BuildInstructions matches "e14c4c". A key that matches none of the four
                        // colours is ignored.
                        if (colorKey.Contains("e14c4c") || colorKey.Contains("rojo")) redPrompt = prompt;
                        else if (colorKey.Contains("4ec77d") || colorKey.Contains("verde")) greenPrompt = prompt;
                        else if (colorKey.Contains("4d86ff") || colorKey.Contains("azul")) bluePrompt = prompt;
                        else if (colorKey.Contains("d6a93e") || colorKey.Contains("amarillo")) yellowPrompt = prompt;
                    }
                    // Every prompt box is set, even to an empty string, so a colour with no
                    // instruction loses any text it had.
                    if (RedPromptTextBox != null) RedPromptTextBox.Text = redPrompt;
                    if (GreenPromptTextBox != null) GreenPromptTextBox.Text = greenPrompt;
                    if (BluePromptTextBox != null) BluePromptTextBox.Text = bluePrompt;
                    if (YellowPromptTextBox != null) YellowPromptTextBox.Text = yellowPrompt;
                }
                else
                {
                    if (RedPromptTextBox != null) RedPromptTextBox.Text = string.Empty;
                    if (GreenPromptTextBox != null) GreenPromptTextBox.Text = string.Empty;
                    if (BluePromptTextBox != null) BluePromptTextBox.Text = string.Empty;
                    if (YellowPromptTextBox != null) YellowPromptTextBox.Text = string.Empty;
                }

                // The loop above does not track the painted count, so it is recounted from
                // _maskPaint before the whole overlay is redrawn.
                RecalculatePaintedPixelsCount();
                RefreshOverlayBitmap(forceFull: true);
                // Makes the collapsed prompt previews show the restored text.
                UpdatePromptPreviewState(RedPromptTextBox);
                UpdatePromptPreviewState(GreenPromptTextBox);
                UpdatePromptPreviewState(BluePromptTextBox);
                UpdatePromptPreviewState(YellowPromptTextBox);
                UpdateStatus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fitting waits for Loaded because the scroll viewer has no viewport size before layout.
        /// The retry counter is reset so FitToViewport gets its full 12 retries.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            RhinoThemeService.Apply(this);
            // The navigator height depends on the host's laid-out width, so it is set before the
            // viewport rectangle is drawn.
            UpdateNavigatorLayout();
            _fitRetryCount = 0;
            FitToViewport();
            UpdateNavigatorViewport();
        }

        /// <summary>
        /// Any sender other than the green, blue and yellow buttons selects index 0, which is red.
        /// </summary>
        private void OnColorChecked(object sender, RoutedEventArgs e)
        {
            if (ReferenceEquals(sender, ColorGreenButton)) _selectedColorIndex = 1;
            else if (ReferenceEquals(sender, ColorBlueButton)) _selectedColorIndex = 2;
            else if (ReferenceEquals(sender, ColorYellowButton)) _selectedColorIndex = 3;
            else _selectedColorIndex = 0;
        }

        /// <summary>
        /// In Wand mode a click applies one selection and does no painting and no mouse capture.
        /// </summary>
        private void OnOverlayMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isPanning) return;
            if (_toolMode == ToolMode.Wand)
            {
                ApplyWandSelection(e.GetPosition(OverlayImage));
                return;
            }

            // Captures the mouse so that move and button-up events keep arriving if the pointer
            // leaves the image in the middle of a stroke.
            _isPainting = true;
            OverlayImage.CaptureMouse();
                Point p = e.GetPosition(OverlayImage);
                // Shift+click draws a straight segment from the last painted point. That point is
                // never cleared, so it may belong to an earlier stroke.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && _hasLastPaintPoint)
                {
                    DrawStrokeSegment(_lastPaintPoint, p);
                }
                else
                {
                    PaintAt(p);
                }
                _lastPaintPoint = p;
                _hasLastPaintPoint = true;
            }

        /// <summary>
        /// Positions are in OverlayImage coordinates. These are image pixels at any zoom, because
        /// the zoom transform sits on an ancestor of the image.
        /// </summary>
        private void OnOverlayMouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(OverlayImage);
            // The brush ring follows the pointer even while panning or not painting.
            UpdateBrushCursor(p, true);

            if (_isPanning)
            {
                // The pan delta is measured in the scroll viewer's own coordinates, which do not
                // move when the content scrolls, and is applied to the offsets saved at
                // right-button down. Dragging 50 px to the right from offset 300 scrolls to 250.
                Vector delta = e.GetPosition(ViewportScrollViewer) - _panStartPoint;
                ViewportScrollViewer.ScrollToHorizontalOffset(Math.Max(0, _panStartHorizontalOffset - delta.X));
                ViewportScrollViewer.ScrollToVerticalOffset(Math.Max(0, _panStartVerticalOffset - delta.Y));
                e.Handled = true;
                return;
            }

            // Each move paints a segment from the previous point, so fast motion leaves no gaps.
            if (!_isPainting) return;
            if (_hasLastPaintPoint)
            {
                DrawStrokeSegment(_lastPaintPoint, p);
            }
            else
            {
                PaintAt(p);
            }

            _lastPaintPoint = p;
            _hasLastPaintPoint = true;
        }

        /// <summary>
        /// Flushes any pending redraw immediately, so the end of the stroke is shown without
        /// waiting for the timer.
        /// </summary>
        private void OnOverlayMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isPainting = false;
            OverlayImage.ReleaseMouseCapture();
            RecomputeUsedColors();
            FlushOverlayRefresh();
        }

        /// <summary>
        /// Shortcuts are ignored while a text box, password box or rich text box has focus, so
        /// typing digits or brackets into a prompt does not change the colour or brush size.
        /// </summary>
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (IsTextInputFocused()) return;

            bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so the Alt
            // tool shortcuts read key. The digit and bracket checks read e.Key and therefore do
            // not fire while Alt is held.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Color selection each mask/prompt color set
            if (e.Key == Key.D1 || e.Key == Key.NumPad1)
            {
                ColorRedButton.IsChecked = true;
                e.Handled = true;
            }
            else if (e.Key == Key.D2 || e.Key == Key.NumPad2)
            {
                ColorGreenButton.IsChecked = true;
                e.Handled = true;
            }
            else if (e.Key == Key.D3 || e.Key == Key.NumPad3)
            {
                ColorBlueButton.IsChecked = true;
                e.Handled = true;
            }
            else if (e.Key == Key.D4 || e.Key == Key.NumPad4)
            {
                ColorYellowButton.IsChecked = true;
                e.Handled = true;
            }

            // Common paint tools
            else if (alt && key == Key.B)
            {
                SetToolMode(ToolMode.Draw);
                e.Handled = true;
            }
            else if (alt && key == Key.E)
            {
                SetToolMode(ToolMode.Erase);
                e.Handled = true;
            }
            else if (alt && key == Key.W)
            {
                SetToolMode(ToolMode.Wand);
                e.Handled = true;
            }

            // Brush size controls
            else if (e.Key == Key.OemOpenBrackets)
            {
                // Changes the size in steps of 2 px; SetBrushSize clamps the result to the
                // slider's range.
                SetBrushSize(BrushSizeSlider.Value - 2);
                e.Handled = true;
            }
            else if (e.Key == Key.OemCloseBrackets)
            {
                SetBrushSize(BrushSizeSlider.Value + 2);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checks the focused element and also its ancestors, because focus can sit on an inner
        /// part of a text control.
        /// </summary>
        private static bool IsTextInputFocused()
        {
            if (!(Keyboard.FocusedElement is DependencyObject focused)) return false;
            if (focused is TextBox || focused is PasswordBox || focused is RichTextBox) return true;
            if (FindAncestor<TextBox>(focused) != null) return true;
            if (FindAncestor<PasswordBox>(focused) != null) return true;
            if (FindAncestor<RichTextBox>(focused) != null) return true;
            return false;
        }

        /// <summary>
        /// Walks up from the element's parent and returns the first T, or null. Visuals follow the
        /// visual tree; content elements such as a Run inside a RichTextBox have no visual parent
        /// and follow the logical tree instead.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            DependencyObject? current = start;
            while (current != null)
            {
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
                if (current is T match) return match;
            }

            return null;
        }

        /// <summary>
        /// Skipped while SetBrushSize is updating the slider, because that method refreshes the
        /// label itself.
        /// </summary>
        private void OnBrushSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingBrushUi) return;
            UpdateBrushLabel();
        }

        /// <summary>
        /// Preset buttons carry their size as a string Tag. A missing or non-numeric Tag does
        /// nothing.
        /// </summary>
        private void OnBrushPresetClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;
            if (!(button.Tag is string raw) || !int.TryParse(raw, out int size)) return;
            SetBrushSize(size);
        }

        private void OnBrushSizeTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            ApplyBrushTextValue();
        }

        private void OnBrushSizeTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            ApplyBrushTextValue();
            e.Handled = true;
        }

        private void OnFitClick(object sender, RoutedEventArgs e)
        {
            FitToViewport();
        }

        private void OnDrawModeChecked(object sender, RoutedEventArgs e)
        {
            if (_updatingModeUi) return;
            SetToolMode(ToolMode.Draw);
        }

        private void OnEraseModeChecked(object sender, RoutedEventArgs e)
        {
            if (_updatingModeUi) return;
            SetToolMode(ToolMode.Erase);
        }

        private void OnWandModeChecked(object sender, RoutedEventArgs e)
        {
            if (_updatingModeUi) return;
            SetToolMode(ToolMode.Wand);
        }

        /// <summary>
        /// Only updates the label; the wand reads the slider directly when it is applied. The null
        /// check returns early if the label does not exist yet.
        /// </summary>
        private void OnWandToleranceChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (WandToleranceTextBlock == null) return;
            int value = (int)Math.Round(WandToleranceSlider.Value);
            WandToleranceTextBlock.Text = value.ToString();
        }

        private void OnWandFeatherChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (WandFeatherTextBlock == null) return;
            int value = (int)Math.Round(WandFeatherSlider.Value);
            // Feather is shown with a plus sign, such as "+2", and 0 is shown without one.
            WandFeatherTextBlock.Text = value <= 0 ? "0" : $"+{value}";
        }

        /// <summary>
        /// The flag stops the Checked handlers raised by these programmatic IsChecked changes from
        /// running again, which keeps the two toggles mutually exclusive.
        /// </summary>
        private void OnWandAddChecked(object sender, RoutedEventArgs e)
        {
            if (_updatingModeUi) return;
            _wandSubtractMode = false;
            _updatingModeUi = true;
            try
            {
                if (WandAddModeToggleButton != null) WandAddModeToggleButton.IsChecked = true;
                if (WandSubtractModeToggleButton != null) WandSubtractModeToggleButton.IsChecked = false;
            }
            finally
            {
                _updatingModeUi = false;
            }
        }

        private void OnWandSubtractChecked(object sender, RoutedEventArgs e)
        {
            if (_updatingModeUi) return;
            _wandSubtractMode = true;
            _updatingModeUi = true;
            try
            {
                if (WandAddModeToggleButton != null) WandAddModeToggleButton.IsChecked = false;
                if (WandSubtractModeToggleButton != null) WandSubtractModeToggleButton.IsChecked = true;
            }
            finally
            {
                _updatingModeUi = false;
            }
        }

        /// <summary>
        /// Expand, contract and invert act only on pixels of the selected colour. They pass
        /// withOperation false, so ApplySelectionState replaces that colour's region with the
        /// result.
        /// </summary>
        private void OnExpandSelectionClick(object sender, RoutedEventArgs e)
        {
            bool[] current = GetCurrentMaskSelection();
            bool[] expanded = ExpandSelection(current);
            ApplySelectionState(expanded, false, true);
            UpdateStatus();
        }

        private void OnContractSelectionClick(object sender, RoutedEventArgs e)
        {
            bool[] current = GetCurrentMaskSelection();
            bool[] contracted = ContractSelection(current);
            ApplySelectionState(contracted, false, true);
            UpdateStatus();
        }

        /// <summary>
        /// Pixels of other colours are true in the inverted array, but ApplySelectionState skips
        /// them. Invert therefore swaps the selected colour with the unpainted area and leaves
        /// other colours as they are.
        /// </summary>
        private void OnInvertSelectionClick(object sender, RoutedEventArgs e)
        {
            bool[] current = GetCurrentMaskSelection();
            bool[] inverted = new bool[current.Length];
            for (int i = 0; i < current.Length; i++) inverted[i] = !current[i];
            ApplySelectionState(inverted, false, true);
            UpdateStatus();
        }

        /// <summary>
        /// Zooms by 15% per wheel notch, clamped to 0.35..6, and keeps the image point under the
        /// pointer fixed on screen.
        /// </summary>
        private void OnOverlayMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Point viewportPoint = e.GetPosition(ViewportScrollViewer);
            double oldZoom = _zoom;

            double factor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
            _zoom = Math.Max(0.35, Math.Min(6.0, _zoom * factor));
            // At a limit the clamp leaves the zoom unchanged, and nothing is scrolled.
            if (Math.Abs(_zoom - oldZoom) < 0.0001) return;

            _zoomTransform.ScaleX = _zoom;
            _zoomTransform.ScaleY = _zoom;

            // Converts the pointer to unzoomed workspace coordinates, then back at the new zoom.
            // With offset 200, pointer at 100 and zoom going from 1 to 1.15, the world point is
            // 300 and the new offset is 345 - 100 = 245.
            double worldX = (ViewportScrollViewer.HorizontalOffset + viewportPoint.X) / oldZoom;
            double worldY = (ViewportScrollViewer.VerticalOffset + viewportPoint.Y) / oldZoom;

            ViewportScrollViewer.ScrollToHorizontalOffset((worldX * _zoom) - viewportPoint.X);
            ViewportScrollViewer.ScrollToVerticalOffset((worldY * _zoom) - viewportPoint.Y);

            UpdateNavigatorViewport();
            e.Handled = true;
        }

        /// <summary>
        /// A right-button drag pans. It also ends any stroke in progress, so panning never paints.
        /// </summary>
        private void OnOverlayMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isPanning = true;
            _isPainting = false;
            _panStartPoint = e.GetPosition(ViewportScrollViewer);
            _panStartHorizontalOffset = ViewportScrollViewer.HorizontalOffset;
            _panStartVerticalOffset = ViewportScrollViewer.VerticalOffset;
            OverlayImage.Cursor = Cursors.SizeAll;
            OverlayImage.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Acts only if a pan started here, so a stray right-button release does not release a
        /// capture held for painting.
        /// </summary>
        private void OnOverlayMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPanning) return;
            _isPanning = false;
            OverlayImage.Cursor = Cursors.Cross;
            OverlayImage.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void OnOverlayMouseEnter(object sender, MouseEventArgs e)
        {
            UpdateBrushCursor(e.GetPosition(OverlayImage), true);
        }

        /// <summary>
        /// Hides the ring when the pointer leaves the image.
        /// </summary>
        private void OnOverlayMouseLeave(object sender, MouseEventArgs e)
        {
            UpdateBrushCursor(e.GetPosition(OverlayImage), false);
        }

        private void OnViewportScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateNavigatorViewport();
        }

        /// <summary>
        /// Clicking or dragging in the navigator centres the main view on that image point. Mouse
        /// capture keeps the drag working when the pointer leaves the thumbnail.
        /// </summary>
        private void OnNavigatorMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isNavigatorDragging = true;
            NavigatorBorder.CaptureMouse();
            CenterViewportAtNavigatorPoint(e.GetPosition(NavigatorGrid));
            e.Handled = true;
        }

        private void OnNavigatorMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isNavigatorDragging) return;
            CenterViewportAtNavigatorPoint(e.GetPosition(NavigatorGrid));
            e.Handled = true;
        }

        private void OnNavigatorMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isNavigatorDragging) return;
            _isNavigatorDragging = false;
            NavigatorBorder.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Keeps the thumbnail's aspect ratio and its viewport rectangle in step when the panel is
        /// resized.
        /// </summary>
        private void OnNavigatorBorderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateNavigatorLayout();
            UpdateNavigatorViewport();
        }

        /// <summary>
        /// Clears all paint and all colour flags, but leaves the prompt texts untouched.
        /// </summary>
        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            Array.Clear(_overlayPixels, 0, _overlayPixels.Length);
            Array.Clear(_maskPaint, 0, _maskPaint.Length);
            Array.Clear(_usedColors, 0, _usedColors.Length);
            _paintedPixelsCount = 0;
            RefreshOverlayBitmap(forceFull: true);
            UpdateStatus();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Counts painted pixels from _maskPaint rather than using _paintedPixelsCount, and refuses
        /// to close while the mask is empty.
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            int count = 0;
            for (int i = 0; i < _maskPaint.Length; i++)
            {
                if (_maskPaint[i] > 0) count++;
            }

            if (count == 0)
            {
                System.Windows.MessageBox.Show(
                   "No hay zonas pintadas en la máscara.",
                   "Edit Mask",
                   MessageBoxButton.OK,
                   MessageBoxImage.Information);
                return;
            }

            // Result is set before DialogResult, so it is available to the caller when ShowDialog
            // returns.
            Result = BuildResult();
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Shows the rounded slider value in the text box, and sizes the ring from the unrounded
        /// value, at least 2 px.
        /// </summary>
        private void UpdateBrushLabel()
        {
            int size = (int)Math.Round(BrushSizeSlider.Value);
            BrushSizeTextBlock.Text = "px";
            BrushSizeTextBox.Text = size.ToString();
            BrushCursorEllipse.Width = Math.Max(2, BrushSizeSlider.Value);
            BrushCursorEllipse.Height = Math.Max(2, BrushSizeSlider.Value);
        }

        /// <summary>
        /// Stamps a filled circle of the selected colour, or clears pixels when erasing. The circle
        /// is centred on the point, rounded and clamped into the image. Changes are tracked so that
        /// a stamp which changes nothing causes no redraw.
        /// </summary>
        private void PaintAt(Point point)
        {
            int cx = Math.Max(0, Math.Min(_width - 1, (int)Math.Round(point.X)));
            int cy = Math.Max(0, Math.Min(_height - 1, (int)Math.Round(point.Y)));
            // The radius is half the brush size, rounded half to even, and at least 2. Size 10
            // gives 5, size 5 gives round(2.5) = 2, and any size up to 5 gives 2.
            int radius = Math.Max(2, (int)Math.Round(BrushSizeSlider.Value / 2.0));
            int radiusSq = radius * radius;
            // Alt in Draw mode erases for as long as it is held, and it is checked again for every
            // stamp.
            bool eraseNow = _toolMode == ToolMode.Erase || (_toolMode == ToolMode.Draw && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt);
            var activeColor = GetColorForIndex(_selectedColorIndex);
            byte b = activeColor.B;
            byte g = activeColor.G;
            byte r = activeColor.R;

            // The circle's bounding square, clipped to the image. Pixels inside the square but
            // outside the circle are skipped below.
            int minX = Math.Max(0, cx - radius);
            int maxX = Math.Min(_width - 1, cx + radius);
            int minY = Math.Max(0, cy - radius);
            int maxY = Math.Min(_height - 1, cy + radius);
            bool changed = false;

            for (int y = minY; y <= maxY; y++)
            {
                int dy = y - cy;
                for (int x = minX; x <= maxX; x++)
                {
                    int dx = x - cx;
                    // The distance test includes the boundary: with radius 5, a pixel 3 across and
                    // 4 down (distance squared 25) is painted.
                    if (dx * dx + dy * dy > radiusSq) continue;

                    int pixelIndex = y * _width + x;
                    int offset = pixelIndex * 4;
                    if (eraseNow)
                    {
                        // Erase touches only painted pixels, so the count never drops for a pixel
                        // that was already empty.
                        if (_maskPaint[pixelIndex] != 0)
                        {
                            _overlayPixels[offset] = 0;
                            _overlayPixels[offset + 1] = 0;
                            _overlayPixels[offset + 2] = 0;
                            _overlayPixels[offset + 3] = 0;
                            _maskPaint[pixelIndex] = 0;
                            _paintedPixelsCount = Math.Max(0, _paintedPixelsCount - 1);
                            changed = true;
                        }
                    }
                    else
                    {
                        // A pixel already painted in exactly this colour is skipped, so strokes
                        // over existing paint do not schedule redraws. A pixel of another colour
                        // is overwritten and keeps its place in the count.
                        bool wasPainted = _maskPaint[pixelIndex] > 0;
                        if (wasPainted &&
                            _overlayPixels[offset] == b &&
                            _overlayPixels[offset + 1] == g &&
                            _overlayPixels[offset + 2] == r &&
                            _overlayPixels[offset + 3] == 255)
                        {
                            continue;
                        }

                        _overlayPixels[offset] = b;
                        _overlayPixels[offset + 1] = g;
                        _overlayPixels[offset + 2] = r;
                        _overlayPixels[offset + 3] = 255;
                        _maskPaint[pixelIndex] = 255;
                        if (!wasPainted) _paintedPixelsCount++;
                        changed = true;
                    }
                }
            }

            if (!changed) return;
            // The colour is flagged as used only when drawing changed something. Erasing and
            // overpainting clear flags when the stroke ends, where they are rebuilt from the mask.
            if (!eraseNow) _usedColors[_selectedColorIndex] = true;
            // Only the stamp's bounding box is marked dirty, and the status text is refreshed with
            // the next flush.
            ScheduleOverlayRefresh(new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1), forceFull: false, updateStatus: true);
        }

        private void DrawStrokeSegment(Point start, Point end)
        {
            // Connect quick mouse moves so fast strokes do not leave gaps.
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // The start point is not stamped again, because the previous call already painted it.
            // A 9 px move gives ceil(4.5) = 5 stamps about 1.8 px apart, and a zero-length move
            // still stamps the end point once.
            int steps = Math.Max(1, (int)Math.Ceiling(dist / 2.0));
            for (int i = 1; i <= steps; i++)
            {
                double t = i / (double)steps;
                PaintAt(new Point(start.X + dx * t, start.Y + dy * t));
            }
        }

        /// <summary>
        /// Draws the ring centred on the point in image coordinates, tinted red when the next stamp
        /// would erase.
        /// </summary>
        private void UpdateBrushCursor(Point point, bool visible)
        {
            bool eraseNow = _toolMode == ToolMode.Erase || (_toolMode == ToolMode.Draw && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt);
            BrushCursorEllipse.Stroke = eraseNow ? EraseCursorStrokeBrush : DrawCursorStrokeBrush;
            BrushCursorEllipse.Fill = eraseNow ? EraseCursorFillBrush : DrawCursorFillBrush;
            BrushCursorEllipse.Width = Math.Max(2, BrushSizeSlider.Value);
            BrushCursorEllipse.Height = Math.Max(2, BrushSizeSlider.Value);
            Canvas.SetLeft(BrushCursorEllipse, point.X - BrushCursorEllipse.Width / 2.0);
            Canvas.SetTop(BrushCursorEllipse, point.Y - BrushCursorEllipse.Height / 2.0);
            BrushCursorEllipse.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Copies the given region, or the whole image when forced or when no region is given, from
        /// _overlayPixels to the display buffer. It then hides colours switched off in
        /// _visibleColors and writes the region to the bitmap. It returns early until construction
        /// has finished.
        /// </summary>
        private void RefreshOverlayBitmap(Int32Rect? dirtyRect = null, bool forceFull = false)
        {
            if (!_isUiReady) return;
            if (_overlayBitmap == null || _overlayPixels == null || _displayOverlayPixels == null || _maskPaint == null) return;

            // A partial region is first clipped to the image. A region lying fully outside ends up
            // empty, and nothing is written.
            Int32Rect rect = forceFull || !dirtyRect.HasValue
                ? new Int32Rect(0, 0, _width, _height)
                : NormalizeRect(dirtyRect.Value);

            if (rect.Width <= 0 || rect.Height <= 0)
                return;

            CopyOverlayRectToDisplay(rect);

            for (int y = rect.Y; y < rect.Y + rect.Height; y++)
            {
                int rowBase = y * _width;
                for (int x = rect.X; x < rect.X + rect.Width; x++)
                {
                    int idx = rowBase + x;
                    // Only painted pixels can be hidden, because unpainted pixels are already
                    // transparent.
                    if (_maskPaint[idx] == 0) continue;
                    if (IsMaskColorVisible(idx)) continue;

                    int offset = idx * 4;
                    _displayOverlayPixels[offset + 3] = 0;
                }
            }

            // The buffer stride is a full image row, and the offset points at the region's first
            // pixel. Region (10, 5) in a 1000-wide image starts at byte 5 * 4000 + 40 = 20040.
            _overlayBitmap.WritePixels(
                rect,
                _displayOverlayPixels,
                _width * 4,
                rect.Y * _width * 4 + rect.X * 4);

            UpdateNavigatorViewport();
        }

        private void UpdateStatus()
        {
            // The percentage is of all image pixels, rounded: 50,000 painted pixels in a 1000 by
            // 1000 image shows 5%.
            int percent = (int)Math.Round((_paintedPixelsCount / (double)(_width * _height)) * 100.0);
            int colors = _usedColors.Count(v => v);
            string mode = _toolMode switch
            {
                ToolMode.Erase => "Borrar",
                ToolMode.Wand => _wandSubtractMode ? "Varita(-)" : "Varita(+)",
                _ => "Dibujar"
            };

            StatusTextBlock.Text = $"Modo: {mode} | Zonas: {_paintedPixelsCount} px ({percent}%) | Colores activos: {colors}";
        }

        /// <summary>
        /// Converts the scroll position from zoomed workspace units to image pixels by dividing by
        /// the zoom and subtracting the margin, then scales it to the navigator's size. Offset 400
        /// at zoom 2 with margin 60 gives image x 140. The rectangle is never drawn smaller than 8
        /// by 8.
        /// </summary>
        private void UpdateNavigatorViewport()
        {
            // Skipped until the navigator has been laid out.
            if (NavigatorGrid.ActualWidth <= 1 || NavigatorGrid.ActualHeight <= 1) return;

            double navW = NavigatorGrid.ActualWidth;
            double navH = NavigatorGrid.ActualHeight;
            double sx = navW / _width;
            double sy = navH / _height;

            double viewportX = ViewportScrollViewer.HorizontalOffset / _zoom - _workspaceMargin;
            double viewportY = ViewportScrollViewer.VerticalOffset / _zoom - _workspaceMargin;
            double viewportW = ViewportScrollViewer.ViewportWidth / _zoom;
            double viewportH = ViewportScrollViewer.ViewportHeight / _zoom;

            double left = viewportX * sx;
            double top = viewportY * sy;
            double width = Math.Max(8, viewportW * sx);
            double height = Math.Max(8, viewportH * sy);

            Canvas.SetLeft(NavigatorViewportRect, left);
            Canvas.SetTop(NavigatorViewportRect, top);
            NavigatorViewportRect.Width = width;
            NavigatorViewportRect.Height = height;
        }

        private void UpdateNavigatorLayout()
        {
            if (NavigatorImageHost == null) return;
            // The height follows the image's aspect ratio, with 72 as the floor: a 300-wide host
            // for a 2000 by 1000 image gets 150.
            double h = Math.Max(1, NavigatorImageHost.ActualWidth) * (_height / (double)_width);
            NavigatorImageHost.Height = Math.Max(72, h);
        }

        /// <summary>
        /// Maps a navigator point to image pixels, clamped to the image, and scrolls so that pixel
        /// is at the centre of the viewport. Negative offsets near the top-left are clamped to 0.
        /// </summary>
        private void CenterViewportAtNavigatorPoint(Point navPoint)
        {
            if (NavigatorGrid.ActualWidth <= 1 || NavigatorGrid.ActualHeight <= 1) return;

            double navW = NavigatorGrid.ActualWidth;
            double navH = NavigatorGrid.ActualHeight;
            // A click at x 50 in a 200-wide navigator over a 2000-wide image maps to image x 500.
            double worldX = Math.Max(0, Math.Min(_width, navPoint.X / navW * _width));
            double worldY = Math.Max(0, Math.Min(_height, navPoint.Y / navH * _height));

            // WorkspaceCanvas has an offset (_workspaceMargin). Convert world mask coords to workspace coords.
            double offsetX = (_workspaceMargin + worldX) * _zoom - ViewportScrollViewer.ViewportWidth / 2.0;
            double offsetY = (_workspaceMargin + worldY) * _zoom - ViewportScrollViewer.ViewportHeight / 2.0;

            ViewportScrollViewer.ScrollToHorizontalOffset(Math.Max(0, offsetX));
            ViewportScrollViewer.ScrollToVerticalOffset(Math.Max(0, offsetY));
            UpdateNavigatorViewport();
        }

        /// <summary>
        /// Chooses the zoom at which the whole image fits, not counting the margin, clamped to
        /// 0.2..6, and centres the image. Before layout the viewport is 0 wide, so the call is
        /// retried up to 12 times at Loaded priority.
        /// </summary>
        private void FitToViewport()
        {
            if (ViewportScrollViewer.ViewportWidth <= 1 || ViewportScrollViewer.ViewportHeight <= 1)
            {
                if (_fitRetryCount < 12)
                {
                    _fitRetryCount++;
                    Dispatcher.BeginInvoke(new Action(FitToViewport), DispatcherPriority.Loaded);
                }
                return;
            }

            double availableW = ViewportScrollViewer.ViewportWidth;
            double availableH = ViewportScrollViewer.ViewportHeight;
            // An 800 by 600 viewport and a 1600 by 1600 image give min(0.5, 0.375) = 0.375.
            double zx = availableW / _width;
            double zy = availableH / _height;
            _zoom = Math.Max(0.2, Math.Min(6.0, Math.Min(zx, zy)));
            _zoomTransform.ScaleX = _zoom;
            _zoomTransform.ScaleY = _zoom;

            double targetX = (_workspaceMargin + _width / 2.0) * _zoom - ViewportScrollViewer.ViewportWidth / 2.0;
            double targetY = (_workspaceMargin + _height / 2.0) * _zoom - ViewportScrollViewer.ViewportHeight / 2.0;
            ViewportScrollViewer.ScrollToHorizontalOffset(Math.Max(0, targetX));
            ViewportScrollViewer.ScrollToVerticalOffset(Math.Max(0, targetY));
            UpdateNavigatorViewport();
        }

        /// <summary>
        /// Sets the mode and syncs the three mode toggles. The flag keeps their Checked handlers
        /// from calling back into this method.
        /// </summary>
        private void SetToolMode(ToolMode mode)
        {
            _toolMode = mode;

            if (DrawModeToggleButton != null && EraseModeToggleButton != null)
            {
                _updatingModeUi = true;
                try
                {
                    DrawModeToggleButton.IsChecked = mode == ToolMode.Draw;
                    EraseModeToggleButton.IsChecked = mode == ToolMode.Erase;
                    if (WandModeToggleButton != null) WandModeToggleButton.IsChecked = mode == ToolMode.Wand;
                }
                finally
                {
                    _updatingModeUi = false;
                }
            }

            // Shows a hint for the mode; the next UpdateStatus call replaces it with the counts.
            if (StatusTextBlock != null)
            {
                StatusTextBlock.Text = mode == ToolMode.Erase
                    ? "Modo borrar activo (Alt+E)."
                    : mode == ToolMode.Wand
                        ? "Modo varita activo (Alt+W). Usa tolerancia, operacion +/- y suavizado."
                        : "Modo dibujar activo (Alt+B). Alt borra temporalmente.";
            }
        }

        /// <summary>
        /// Clamps to the slider's range and updates the label once. _updatingBrushUi suppresses the
        /// slider handler's duplicate label update.
        /// </summary>
        private void SetBrushSize(double size)
        {
            double clamped = Math.Max(BrushSizeSlider.Minimum, Math.Min(BrushSizeSlider.Maximum, size));
            _updatingBrushUi = true;
            try
            {
                BrushSizeSlider.Value = clamped;
                UpdateBrushLabel();
            }
            finally
            {
                _updatingBrushUi = false;
            }
        }

        /// <summary>
        /// Unparsable text is replaced by the current slider value. A number out of range is
        /// clamped by SetBrushSize.
        /// </summary>
        private void ApplyBrushTextValue()
        {
            string raw = BrushSizeTextBox.Text?.Trim();
            if (!int.TryParse(raw, out int parsed))
            {
                UpdateBrushLabel();
                return;
            }

            SetBrushSize(parsed);
        }

        /// <summary>
        /// Selects base-image pixels similar to the clicked one, optionally smooths the selection,
        /// and then adds it to or removes it from the selected colour.
        /// </summary>
        private void ApplyWandSelection(Point point)
        {
            int sx = Math.Max(0, Math.Min(_width - 1, (int)Math.Round(point.X)));
            int sy = Math.Max(0, Math.Min(_height - 1, (int)Math.Round(point.Y)));
            int tolerance = (int)Math.Round(WandToleranceSlider.Value);
            bool contiguous = WandContiguousCheckBox.IsChecked == true;
            bool smooth = SmoothEdgeCheckBox.IsChecked == true;
            // A negative feather is treated as 0.
            int feather = Math.Max(0, (int)Math.Round(WandFeatherSlider.Value));

            bool[] selection = contiguous
                ? BuildContiguousSelection(sx, sy, tolerance)
                : BuildGlobalSelection(sx, sy, tolerance);

            if (smooth)
            {
                // Smoothing runs feather + 1 passes, so feather 0 still gives one pass and feather
                // 2 gives three.
                int passes = Math.Max(1, feather + 1);
                for (int i = 0; i < passes; i++)
                    selection = SmoothSelection(selection);
            }

            // Add paints only pixels not owned by another colour, and subtract clears only pixels
            // of the selected colour.
            ApplySelectionState(selection, true, !_wandSubtractMode);
            RecalculatePaintedPixelsCount();
            UpdateStatus();
        }

        /// <summary>
        /// A four-connected flood fill from the clicked pixel over base-image pixels within
        /// tolerance of the clicked pixel's colour. Each pixel is compared with the seed colour,
        /// not with its neighbour, so a gradual gradient does not let the fill drift across the
        /// image.
        /// </summary>
        private bool[] BuildContiguousSelection(int sx, int sy, int tolerance)
        {
            int totalPixels = _width * _height;
            var visited = new bool[totalPixels];
            var selection = new bool[totalPixels];
            var queue = new Queue<int>();

            void EnqueueNeighbor(int nx, int ny)
            {
                if (nx < 0 || ny < 0 || nx >= _width || ny >= _height) return;
                int idx = ny * _width + nx;
                // Pixels are marked visited when they are queued, so each pixel is queued at most
                // once and the fill is linear in the image size.
                if (visited[idx]) return;
                visited[idx] = true;
                queue.Enqueue(idx);
            }

            int startIdx = sy * _width + sx;
            queue.Enqueue(startIdx);
            visited[startIdx] = true;
            // The seed colour is read once. In BGRA order, offset + 2 is red.
            byte startB = _basePixels[startIdx * 4];
            byte startG = _basePixels[startIdx * 4 + 1];
            byte startR = _basePixels[startIdx * 4 + 2];

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                // A pixel outside tolerance is not selected and its neighbours are not queued from
                // it, which is where the fill stops.
                if (!MatchesTolerance(idx, startR, startG, startB, tolerance)) continue;

                selection[idx] = true;

                int x = idx % _width;
                int y = idx / _width;
                EnqueueNeighbor(x - 1, y);
                EnqueueNeighbor(x + 1, y);
                EnqueueNeighbor(x, y - 1);
                EnqueueNeighbor(x, y + 1);
            }

            return selection;
        }

        /// <summary>
        /// Selects every pixel in the image within tolerance of the clicked colour, whether
        /// connected to it or not.
        /// </summary>
        private bool[] BuildGlobalSelection(int sx, int sy, int tolerance)
        {
            int totalPixels = _width * _height;
            var selection = new bool[totalPixels];
            int startIdx = sy * _width + sx;
            byte startB = _basePixels[startIdx * 4];
            byte startG = _basePixels[startIdx * 4 + 1];
            byte startR = _basePixels[startIdx * 4 + 2];

            for (int i = 0; i < totalPixels; i++)
            {
                selection[i] = MatchesTolerance(i, startR, startG, startB, tolerance);
            }

            return selection;
        }

        /// <summary>
        /// A majority filter over each pixel's 3 by 3 neighbourhood, counting only cells inside the
        /// image. An interior pixel (9 cells) is selected when 4 or more cells are selected, and a
        /// corner pixel (4 cells) when 2 or more are, so thin spurs vanish and small holes fill.
        /// </summary>
        private bool[] SmoothSelection(bool[] source)
        {
            var result = new bool[source.Length];
            for (int y = 0; y < _height; y++)
            {
                for (int x = 0; x < _width; x++)
                {
                    int selectedCount = 0;
                    int total = 0;

                    for (int oy = -1; oy <= 1; oy++)
                    {
                        int ny = y + oy;
                        if (ny < 0 || ny >= _height) continue;
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = x + ox;
                            if (nx < 0 || nx >= _width) continue;
                            total++;
                            if (source[ny * _width + nx]) selectedCount++;
                        }
                    }

                    result[y * _width + x] = selectedCount >= Math.Max(1, total / 2);
                }
            }

            return result;
        }

        /// <summary>
        /// Grows the selection by one pixel in all eight directions: a pixel is selected if it, or
        /// any neighbour, was selected.
        /// </summary>
        private bool[] ExpandSelection(bool[] source)
        {
            var result = new bool[source.Length];
            for (int y = 0; y < _height; y++)
            {
                for (int x = 0; x < _width; x++)
                {
                    int idx = y * _width + x;
                    if (source[idx])
                    {
                        result[idx] = true;
                        continue;
                    }

                    bool hasSelectedNeighbor = false;
                    for (int oy = -1; oy <= 1 && !hasSelectedNeighbor; oy++)
                    {
                        int ny = y + oy;
                        if (ny < 0 || ny >= _height) continue;
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = x + ox;
                            if (nx < 0 || nx >= _width) continue;
                            if (source[ny * _width + nx])
                            {
                                hasSelectedNeighbor = true;
                                break;
                            }
                        }
                    }

                    result[idx] = hasSelectedNeighbor;
                }
            }

            return result;
        }

        /// <summary>
        /// Shrinks the selection by one pixel: a pixel stays only if all eight neighbours are
        /// selected. Pixels on the image border are always dropped, because part of their
        /// neighbourhood lies outside the image.
        /// </summary>
        private bool[] ContractSelection(bool[] source)
        {
            var result = new bool[source.Length];
            for (int y = 0; y < _height; y++)
            {
                for (int x = 0; x < _width; x++)
                {
                    int idx = y * _width + x;
                    if (!source[idx])
                    {
                        result[idx] = false;
                        continue;
                    }

                    bool keep = true;
                    for (int oy = -1; oy <= 1 && keep; oy++)
                    {
                        int ny = y + oy;
                        if (ny < 0 || ny >= _height)
                        {
                            keep = false;
                            break;
                        }

                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = x + ox;
                            if (nx < 0 || nx >= _width)
                            {
                                keep = false;
                                break;
                            }

                            if (!source[ny * _width + nx])
                            {
                                keep = false;
                                break;
                            }
                        }
                    }

                    result[idx] = keep;
                }
            }

            return result;
        }

        /// <summary>
        /// Writes a selection into the mask for the selected colour. With withOperation false
        /// (expand, contract, invert), the selection replaces that colour's region: selected pixels
        /// are painted and the colour's unselected pixels are cleared. With withOperation true
        /// (wand), unselected pixels are untouched. Pixels of another colour are never changed in
        /// either mode.
        /// </summary>
        private void ApplySelectionState(bool[] selection, bool withOperation, bool addOperation)
        {
            var target = GetColorForIndex(_selectedColorIndex);
            for (int i = 0; i < selection.Length; i++)
            {
                int offset = i * 4;
                bool wasPainted = _maskPaint[i] > 0;
                // Ownership is decided by whether the pixel's overlay colour exactly matches the
                // palette entry.
                bool isSelectedColor = wasPainted && IsMaskPixelColor(i, _selectedColorIndex);
                bool isOtherColor = wasPainted && !isSelectedColor;

                if (!withOperation)
                {
                    if (selection[i])
                    {
                        if (isOtherColor)
                        {
                            continue;
                        }

                        _maskPaint[i] = 255;
                        _overlayPixels[offset] = target.B;
                        _overlayPixels[offset + 1] = target.G;
                        _overlayPixels[offset + 2] = target.R;
                        _overlayPixels[offset + 3] = 255;
                        if (!wasPainted) _usedColors[_selectedColorIndex] = true;
                    }
                    else if (isSelectedColor)
                    {
                        _maskPaint[i] = 0;
                        _overlayPixels[offset] = 0;
                        _overlayPixels[offset + 1] = 0;
                        _overlayPixels[offset + 2] = 0;
                        _overlayPixels[offset + 3] = 0;
                    }

                    continue;
                }

                if (selection[i])
                {
                    if (addOperation)
                    {
                        if (isOtherColor)
                        {
                            continue;
                        }

                        _maskPaint[i] = 255;
                        _overlayPixels[offset] = target.B;
                        _overlayPixels[offset + 1] = target.G;
                        _overlayPixels[offset + 2] = target.R;
                        _overlayPixels[offset + 3] = 255;
                        if (!wasPainted) _usedColors[_selectedColorIndex] = true;
                    }
                    else
                    {
                        // Subtract only affects the current color
                        if (isSelectedColor)
                        {
                            _maskPaint[i] = 0;
                            _overlayPixels[offset] = 0;
                            _overlayPixels[offset + 1] = 0;
                            _overlayPixels[offset + 2] = 0;
                            _overlayPixels[offset + 3] = 0;
                        }
                    }
                }
            }

            // Flags, count and the whole overlay are rebuilt after the loop, because any pixel may
            // have changed.
            RecomputeUsedColors();
            RecalculatePaintedPixelsCount();
            RefreshOverlayBitmap(forceFull: true);
        }

        /// <summary>
        /// Returns the pixels painted in the selected colour, as a selection array for the expand,
        /// contract and invert commands.
        /// </summary>
        private bool[] GetCurrentMaskSelection()
        {
            var result = new bool[_maskPaint.Length];
            for (int i = 0; i < _maskPaint.Length; i++)
            {
                result[i] = _maskPaint[i] > 0 && IsMaskPixelColor(i, _selectedColorIndex);
            }

            return result;
        }

        /// <summary>
        /// Compares only B, G and R against the palette entry. Out-of-range pixel indices and
        /// unpainted pixels return false.
        /// </summary>
        private bool IsMaskPixelColor(int pixelIndex, int colorIndex)
        {
            if (pixelIndex < 0 || pixelIndex >= _maskPaint.Length) return false;
            if (_maskPaint[pixelIndex] == 0) return false;

            int offset = pixelIndex * 4;
            var color = GetColorForIndex(colorIndex);
            return _overlayPixels[offset] == color.B &&
                   _overlayPixels[offset + 1] == color.G &&
                   _overlayPixels[offset + 2] == color.R;
        }

        /// <summary>
        /// Finds the palette colour the pixel is painted in and returns that colour's visibility. A
        /// painted pixel that matches none of the four colours counts as visible.
        /// </summary>
        private bool IsMaskColorVisible(int pixelIndex)
        {
            for (int i = 0; i < _visibleColors.Length; i++)
            {
                if (IsMaskPixelColor(pixelIndex, i))
                    return _visibleColors[i];
            }

            return true;
        }

        /// <summary>
        /// Toggle buttons carry the palette index 0 to 3 as a string Tag; any other tag is ignored.
        /// </summary>
        private void OnColorVisibilityChanged(object sender, RoutedEventArgs e)
        {
            if (!_isUiReady) return;
            if (!(sender is ToggleButton button)) return;
            if (!(button.Tag is string raw) || !int.TryParse(raw, out int colorIndex)) return;
            if (colorIndex < 0 || colorIndex >= _visibleColors.Length) return;

            _visibleColors[colorIndex] = button.IsChecked == true;
            RefreshOverlayBitmap(forceFull: true);
        }

        /// <summary>
        /// Removes every pixel of one colour and leaves pixels of the other colours.
        /// </summary>
        private void OnClearColorMaskClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;
            if (!(button.Tag is string raw) || !int.TryParse(raw, out int colorIndex)) return;
            if (colorIndex < 0 || colorIndex >= _visibleColors.Length) return;

            for (int i = 0; i < _maskPaint.Length; i++)
            {
                if (!IsMaskPixelColor(i, colorIndex)) continue;
                _maskPaint[i] = 0;
                int offset = i * 4;
                _overlayPixels[offset] = 0;
                _overlayPixels[offset + 1] = 0;
                _overlayPixels[offset + 2] = 0;
                _overlayPixels[offset + 3] = 0;
            }

            RecomputeUsedColors();
            RecalculatePaintedPixelsCount();
            RefreshOverlayBitmap(forceFull: true);
            UpdateStatus();
        }

        private void OnClearColorPromptClick(object sender, RoutedEventArgs e)
        {
            // Clears the prompt text of the colour in the button's Tag; an unknown index clears
            // nothing.
            if (!(sender is Button button)) return;
            if (!(button.Tag is string raw) || !int.TryParse(raw, out int colorIndex)) return;

            switch (colorIndex)
            {
                case 0: if (RedPromptTextBox != null) RedPromptTextBox.Text = string.Empty; break;
                case 1: if (GreenPromptTextBox != null) GreenPromptTextBox.Text = string.Empty; break;
                case 2: if (BluePromptTextBox != null) BluePromptTextBox.Text = string.Empty; break;
                case 3: if (YellowPromptTextBox != null) YellowPromptTextBox.Text = string.Empty; break;
            }

            // Refreshes the preview explicitly; the TextChanged handler also does so when the text
            // changes.
            UpdatePromptPreviewState(GetPromptTextBoxByColor(colorIndex));
        }

        /// <summary>
        /// A prompt box is shown expanded only while it has keyboard focus. Otherwise its one-line
        /// preview border is shown in its place.
        /// </summary>
        private void OnPromptTextBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(sender is TextBox textBox)) return;
            SetPromptEditorExpanded(textBox, true);
        }

        private void OnPromptTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(sender is TextBox textBox)) return;
            SetPromptEditorExpanded(textBox, false);
        }

        /// <summary>
        /// Resizes only while the box is focused, because a collapsed box keeps the fixed collapsed
        /// height. The preview text is refreshed in either case.
        /// </summary>
        private void OnPromptTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(sender is TextBox textBox)) return;
            if (textBox.IsKeyboardFocusWithin)
            {
                AutoResizePromptEditor(textBox);
            }
            UpdatePromptPreviewState(textBox);
        }

        /// <summary>
        /// A width change alters line wrapping, so the height is recomputed.
        /// </summary>
        private void OnPromptTextBoxSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!(sender is TextBox textBox)) return;
            if (textBox.IsKeyboardFocusWithin)
            {
                AutoResizePromptEditor(textBox);
            }
        }

        /// <summary>
        /// Clicking a preview opens its prompt box for editing.
        /// </summary>
        private void OnPromptPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ReferenceEquals(sender, RedPromptPreviewBorder) && RedPromptTextBox != null)
            {
                FocusPromptEditor(RedPromptTextBox);
                return;
            }

            if (ReferenceEquals(sender, GreenPromptPreviewBorder) && GreenPromptTextBox != null)
            {
                FocusPromptEditor(GreenPromptTextBox);
                return;
            }

            if (ReferenceEquals(sender, BluePromptPreviewBorder) && BluePromptTextBox != null)
            {
                FocusPromptEditor(BluePromptTextBox);
                return;
            }

            if (ReferenceEquals(sender, YellowPromptPreviewBorder) && YellowPromptTextBox != null)
            {
                FocusPromptEditor(YellowPromptTextBox);
                return;
            }
        }

        /// <summary>
        /// Expands the box before focusing it, because a collapsed box is not visible and cannot
        /// take focus. The caret is then placed at the end of the text.
        /// </summary>
        private void FocusPromptEditor(TextBox textBox)
        {
            SetPromptEditorExpanded(textBox, true);
            textBox.Focus();
            textBox.CaretIndex = textBox.Text?.Length ?? 0;
        }

        private void InitializePromptEditors()
        {
            SetPromptEditorExpanded(RedPromptTextBox, false);
            SetPromptEditorExpanded(GreenPromptTextBox, false);
            SetPromptEditorExpanded(BluePromptTextBox, false);
            SetPromptEditorExpanded(YellowPromptTextBox, false);
            UpdatePromptPreviewState(RedPromptTextBox);
            UpdatePromptPreviewState(GreenPromptTextBox);
            UpdatePromptPreviewState(BluePromptTextBox);
            UpdatePromptPreviewState(YellowPromptTextBox);
        }

        /// <summary>
        /// Swaps visibility between the text box and its preview border. Collapsing also resets the
        /// height to PromptCollapsedHeight.
        /// </summary>
        private void SetPromptEditorExpanded(TextBox textBox, bool expanded)
        {
            if (textBox == null) return;
            var preview = GetPromptPreviewBorder(textBox);

            if (expanded)
            {
                AutoResizePromptEditor(textBox);
                textBox.Visibility = Visibility.Visible;
                if (preview != null) preview.Visibility = Visibility.Collapsed;
            }
            else
            {
                textBox.Height = PromptCollapsedHeight;
                textBox.Visibility = Visibility.Collapsed;
                if (preview != null) preview.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Measures the wrapped text with FormattedText, using the box's font and inner width, and
        /// sets the height to that plus padding and borders, clamped to 58..170. Five lines at 16
        /// units each plus 10 units of insets asks for 90.
        /// </summary>
        private void AutoResizePromptEditor(TextBox textBox)
        {
            // Empty text is measured as a single space, so the box keeps one line's height.
            string text = string.IsNullOrEmpty(textBox.Text) ? " " : textBox.Text;
            double width = textBox.ActualWidth;
            // Before layout ActualWidth is 0, so 240 is used as the width.
            if (width <= 2) width = 240;

            double horizontalInsets = textBox.Padding.Left + textBox.Padding.Right + textBox.BorderThickness.Left + textBox.BorderThickness.Right + 2.0;
            double verticalInsets = textBox.Padding.Top + textBox.Padding.Bottom + textBox.BorderThickness.Top + textBox.BorderThickness.Bottom + 2.0;
            double availableTextWidth = Math.Max(40, width - horizontalInsets);
            var typeface = new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch);
            double pixelsPerDip = VisualTreeHelper.GetDpi(textBox).PixelsPerDip;

            var formatted = new FormattedText(
                text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                textBox.FontSize,
                Brushes.White,
                pixelsPerDip)
            {
                MaxTextWidth = availableTextWidth,
                Trimming = TextTrimming.None
            };

            double desired = Math.Ceiling(formatted.Height + verticalInsets);
            textBox.Height = Math.Min(PromptExpandedMaxHeight, Math.Max(PromptExpandedMinHeight, desired));
        }

        private void UpdatePromptPreviewState(TextBox textBox)
        {
            if (textBox == null) return;
            var preview = GetPromptPreviewTextBlock(textBox);
            if (preview == null) return;

            // Line breaks become spaces so the preview stays on one line, and blank text shows the
            // placeholder.
            string cleaned = (textBox.Text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            preview.Text = string.IsNullOrWhiteSpace(cleaned) ? "Escribe prompt..." : cleaned;
        }

        /// <summary>
        /// Maps each prompt box to its preview border. An unknown box gives null, which callers
        /// skip.
        /// </summary>
        private Border GetPromptPreviewBorder(TextBox textBox)
        {
            if (ReferenceEquals(textBox, RedPromptTextBox)) return RedPromptPreviewBorder;
            if (ReferenceEquals(textBox, GreenPromptTextBox)) return GreenPromptPreviewBorder;
            if (ReferenceEquals(textBox, BluePromptTextBox)) return BluePromptPreviewBorder;
            if (ReferenceEquals(textBox, YellowPromptTextBox)) return YellowPromptPreviewBorder;
            return null;
        }

        private TextBlock GetPromptPreviewTextBlock(TextBox textBox)
        {
            if (ReferenceEquals(textBox, RedPromptTextBox)) return RedPromptPreviewTextBlock;
            if (ReferenceEquals(textBox, GreenPromptTextBox)) return GreenPromptPreviewTextBlock;
            if (ReferenceEquals(textBox, BluePromptTextBox)) return BluePromptPreviewTextBlock;
            if (ReferenceEquals(textBox, YellowPromptTextBox)) return YellowPromptPreviewTextBlock;
            return null;
        }

        private TextBox GetPromptTextBoxByColor(int colorIndex)
        {
            switch (colorIndex)
            {
                case 0: return RedPromptTextBox;
                case 1: return GreenPromptTextBox;
                case 2: return BluePromptTextBox;
                case 3: return YellowPromptTextBox;
                default: return null;
            }
        }

        /// <summary>
        /// Rebuilds every flag from the mask, so a colour that has been fully erased or painted
        /// over is no longer counted.
        /// </summary>
        private void RecomputeUsedColors()
        {
            Array.Clear(_usedColors, 0, _usedColors.Length);
            for (int i = 0; i < _maskPaint.Length; i++)
            {
                if (_maskPaint[i] == 0) continue;
                int offset = i * 4;
                byte r = _overlayPixels[offset + 2];
                byte g = _overlayPixels[offset + 1];
                byte b = _overlayPixels[offset];

                // Classifies each painted pixel by its nearest palette colour, so yellow (which
                // is red-dominant) still counts as index 3.
                _usedColors[GetNearestColorIndex(r, g, b)] = true;
            }
        }

        /// <summary>
        /// A per-channel test: every channel must differ from the seed by at most the tolerance.
        /// Tolerance 0 matches only the exact colour, and tolerance 20 accepts (100, 110, 120) for
        /// a seed of (90, 100, 130).
        /// </summary>
        private bool MatchesTolerance(int pixelIndex, byte sr, byte sg, byte sb, int tolerance)
        {
            int offset = pixelIndex * 4;
            int db = Math.Abs(_basePixels[offset] - sb);
            int dg = Math.Abs(_basePixels[offset + 1] - sg);
            int dr = Math.Abs(_basePixels[offset + 2] - sr);
            return db <= tolerance && dg <= tolerance && dr <= tolerance;
        }

        /// <summary>
        /// Converts to Bgra32 when needed and copies with a stride of exactly width * 4, so the
        /// byte layout matches the overlay buffers index for index.
        /// </summary>
        private static byte[] BuildBasePixelsBgra(BitmapSource source)
        {
            var bgra = source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

            int stride = bgra.PixelWidth * 4;
            byte[] data = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(data, stride, 0);
            return data;
        }

        /// <summary>
        /// The timer runs only while a refresh is pending, because FlushOverlayRefresh stops it.
        /// </summary>
        private void OnOverlayRefreshTimerTick(object sender, EventArgs e)
        {
            FlushOverlayRefresh();
        }

        /// <summary>
        /// Merges a dirty region into the pending one and starts the 16 ms timer. A forced full
        /// refresh takes precedence over any region, and the first region after a flush replaces
        /// the old bounds instead of merging with them.
        /// </summary>
        private void ScheduleOverlayRefresh(Int32Rect dirtyRect, bool forceFull, bool updateStatus)
        {
            if (forceFull)
            {
                _overlayForceFullRefresh = true;
            }
            else if (dirtyRect.Width > 0 && dirtyRect.Height > 0)
            {
                // While a full refresh is pending, the bounds are only reset, because the full
                // redraw ignores them.
                if (!_overlayRefreshPending || _overlayForceFullRefresh)
                {
                    _dirtyMinX = dirtyRect.X;
                    _dirtyMinY = dirtyRect.Y;
                    _dirtyMaxX = dirtyRect.X + dirtyRect.Width - 1;
                    _dirtyMaxY = dirtyRect.Y + dirtyRect.Height - 1;
                }
                else
                {
                    _dirtyMinX = Math.Min(_dirtyMinX, dirtyRect.X);
                    _dirtyMinY = Math.Min(_dirtyMinY, dirtyRect.Y);
                    _dirtyMaxX = Math.Max(_dirtyMaxX, dirtyRect.X + dirtyRect.Width - 1);
                    _dirtyMaxY = Math.Max(_dirtyMaxY, dirtyRect.Y + dirtyRect.Height - 1);
                }
            }

            _overlayRefreshPending = true;
            // The status request is OR-ed in, so one caller asking for it is enough.
            _statusRefreshPending |= updateStatus;

            if (!_overlayRefreshTimer.IsEnabled)
            {
                _overlayRefreshTimer.Start();
            }
        }

        /// <summary>
        /// Performs the pending redraw, either full or clipped to the merged bounds, and the status
        /// update. It then clears all pending flags and stops the timer until the next change.
        /// </summary>
        private void FlushOverlayRefresh()
        {
            if (!_overlayRefreshPending && !_statusRefreshPending) return;

            if (_overlayRefreshPending)
            {
                if (_overlayForceFullRefresh)
                {
                    RefreshOverlayBitmap(forceFull: true);
                }
                else
                {
                    int minX = Math.Max(0, _dirtyMinX);
                    int minY = Math.Max(0, _dirtyMinY);
                    int maxX = Math.Min(_width - 1, _dirtyMaxX);
                    int maxY = Math.Min(_height - 1, _dirtyMaxY);
                    // The max bounds are inclusive, hence the + 1: bounds 10..19 give a width of
                    // 10.
                    var rect = new Int32Rect(minX, minY, Math.Max(1, (maxX - minX) + 1), Math.Max(1, (maxY - minY) + 1));
                    RefreshOverlayBitmap(rect, forceFull: false);
                }
            }

            if (_statusRefreshPending)
            {
                UpdateStatus();
            }

            _overlayRefreshPending = false;
            _statusRefreshPending = false;
            _overlayForceFullRefresh = false;
            _overlayRefreshTimer.Stop();
        }

        /// <summary>
        /// Clips the rectangle to the image; a rectangle lying outside gets a width or height of 0.
        /// </summary>
        private Int32Rect NormalizeRect(Int32Rect rect)
        {
            int x = Math.Max(0, rect.X);
            int y = Math.Max(0, rect.Y);
            int maxX = Math.Min(_width, rect.X + rect.Width);
            int maxY = Math.Min(_height, rect.Y + rect.Height);
            int width = Math.Max(0, maxX - x);
            int height = Math.Max(0, maxY - y);
            return new Int32Rect(x, y, width, height);
        }

        /// <summary>
        /// Both buffers share the same layout, so each row of the region is one block copy at the
        /// same offset.
        /// </summary>
        private void CopyOverlayRectToDisplay(Int32Rect rect)
        {
            for (int y = rect.Y; y < rect.Y + rect.Height; y++)
            {
                int srcOffset = (y * _width + rect.X) * 4;
                Buffer.BlockCopy(_overlayPixels, srcOffset, _displayOverlayPixels, srcOffset, rect.Width * 4);
            }
        }

        /// <summary>
        /// A full recount from _maskPaint, used after bulk changes that do not track the count.
        /// </summary>
        private void RecalculatePaintedPixelsCount()
        {
            int count = 0;
            for (int i = 0; i < _maskPaint.Length; i++)
            {
                if (_maskPaint[i] > 0) count++;
            }

            _paintedPixelsCount = count;
        }

        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b, byte a = 255)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Builds all four parts from the current buffers. It is called only on Apply, after the
        /// empty-mask check.
        /// </summary>
        private MaskEditorResult BuildResult()
        {
            BitmapSource preview = ComposePreviewImage();
            Bitmap apiMask = BuildApiMaskBitmap();
            Bitmap guide = BuildGuideBitmap();
            var instructions = BuildInstructions();

            return new MaskEditorResult
            {
                PreviewImage = preview,
                ApiMask = apiMask,
                GuideImage = guide,
                Instructions = instructions
            };
        }

        /// <summary>
        /// Renders the base image with the overlay at 60% opacity into a 96-dpi bitmap the size of
        /// the image, frozen so it can be used from other threads. Colours hidden on screen are
        /// also missing from the preview, because it draws the on-screen bitmap.
        /// </summary>
        private BitmapSource ComposePreviewImage()
        {
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawImage(_baseImage, new Rect(0, 0, _width, _height));
                dc.PushOpacity(0.6);
                dc.DrawImage(_overlayBitmap, new Rect(0, 0, _width, _height));
                dc.Pop();
            }

            var rt = new RenderTargetBitmap(_width, _height, 96, 96, PixelFormats.Pbgra32);
            rt.Render(visual);
            rt.Freeze();
            return rt;
        }

        /// <summary>
        /// Every pixel is white. Painted pixels get alpha 0 and unpainted pixels get alpha 255, so
        /// transparency marks the area to change.
        /// </summary>
        private Bitmap BuildApiMaskBitmap()
        {
            var bmp = new Bitmap(_width, _height, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                int stride = data.Stride;
                var bgra = new byte[stride * _height];

                for (int y = 0; y < _height; y++)
                {
                    int row = y * stride;
                    int pixelBase = y * _width;
                    for (int x = 0; x < _width; x++)
                    {
                        int src = row + x * 4;
                        // API mask convention: mask=255 must modify, mask=0 must preserve.
                        if (_maskPaint[pixelBase + x] > 0)
                        {
                            bgra[src] = 255;
                            bgra[src + 1] = 255;
                            bgra[src + 2] = 255;
                            bgra[src + 3] = 0;
                        }
                        else
                        {
                            bgra[src] = 255;
                            bgra[src + 1] = 255;
                            bgra[src + 2] = 255;
                            bgra[src + 3] = 255;
                        }
                    }
                }

                Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);
            }
            finally
            {
                bmp.UnlockBits(data);
            }

            return bmp;
        }

        /// <summary>
        /// Copies each painted pixel's palette colour, fully opaque, into a bitmap the size of the
        /// image. RestoreState reads this format back.
        /// </summary>
        private Bitmap BuildGuideBitmap()
        {
            var bmp = new Bitmap(_width, _height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(DrawingColor.Black);

                var data = bmp.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int stride = data.Stride;
                    var bgra = new byte[stride * _height];
                    for (int y = 0; y < _height; y++)
                    {
                        int row = y * stride;
                        int srcRow = y * _width * 4;
                        for (int x = 0; x < _width; x++)
                        {
                            int srcIdx = srcRow + x * 4;
                            int dstIdx = row + x * 4;
                            if (_overlayPixels[srcIdx + 3] == 0) continue;
                            bgra[dstIdx] = _overlayPixels[srcIdx];
                            bgra[dstIdx + 1] = _overlayPixels[srcIdx + 1];
                            bgra[dstIdx + 2] = _overlayPixels[srcIdx + 2];
                            bgra[dstIdx + 3] = 255;
                        }
                    }

                    Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);
                }
                finally
                {
                    bmp.UnlockBits(data);
                }
            }

            return bmp;
        }

        /// <summary>
        /// Instructions come out in palette order (red, green, blue, yellow), with hex codes that
        /// RestoreState recognises.
        /// </summary>
        private List<MaskColorInstruction> BuildInstructions()
        {
            var list = new List<MaskColorInstruction>();
            AddInstruction(list, 0, "Rojo", "#E14C4C", RedPromptTextBox.Text);
            AddInstruction(list, 1, "Verde", "#4EC77D", GreenPromptTextBox.Text);
            AddInstruction(list, 2, "Azul", "#4D86FF", BluePromptTextBox.Text);
            AddInstruction(list, 3, "Amarillo", "#D6A93E", YellowPromptTextBox.Text);
            return list;
        }

        /// <summary>
        /// Skips a colour that is not in use or whose prompt is blank, so the list has zero to four
        /// entries.
        /// </summary>
        private void AddInstruction(List<MaskColorInstruction> list, int colorIndex, string colorName, string hex, string prompt)
        {
            if (!_usedColors[colorIndex]) return;
            string normalized = (prompt ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized)) return;
            list.Add(new MaskColorInstruction
            {
                ColorName = colorName,
                ColorHex = hex,
                Prompt = normalized
            });
        }

        /// <summary>
        /// Returns the palette colour for an index; any index other than 1, 2 or 3 falls back to
        /// red.
        /// </summary>
        private static Color GetColorForIndex(int index)
        {
            switch (index)
            {
                case 1: return Color.FromRgb(78, 199, 125);
                case 2: return Color.FromRgb(77, 134, 255);
                case 3: return Color.FromRgb(214, 169, 62);
                default: return Color.FromRgb(225, 76, 76);
            }
        }

        /// <summary>
        /// Uses the squared RGB distance to each palette colour, and ties keep the lower index. For
        /// example, (200, 100, 80) is 1217 from red and 5281 from yellow, so it maps to red (0).
        /// </summary>
        private static int GetNearestColorIndex(byte r, byte g, byte b)
        {
            int best = 0;
            double bestDist = double.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                var c = GetColorForIndex(i);
                double dr = c.R - r;
                double dg = c.G - g;
                double db = c.B - b;
                double dist = dr * dr + dg * dg + db * db;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns a new bitmap in every case. When the size and format already match it is a plain
        /// copy; otherwise the source is drawn, scaled with bicubic interpolation, onto a black
        /// canvas of the target size.
        /// </summary>
        private static Bitmap EnsureBitmapSize(Bitmap source, int width, int height)
        {
            if (source.Width == width && source.Height == height && source.PixelFormat == PixelFormat.Format32bppArgb)
            {
                return new Bitmap(source);
            }

            var copy = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(copy))
            {
                g.Clear(DrawingColor.Black);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(source, new Rectangle(0, 0, width, height));
            }

            return copy;
        }
    }
}
