/*
 * A WPF tool window, built entirely in code, that collects routing choices and turns them into
 * RouteRequest values. The compass-ring buttons, Undo and Finish send committed requests through
 * the request callback. After SetGeneratedTarget reports a generated pipe, edits to length, axial
 * rotation or elbow angle are throttled by a 70 ms timer and sent through the preview callback
 * instead. The flags _syncingLength, _syncingGenerated and _syncingAxial are raised while code
 * writes to controls, so their change handlers do not feed back into each other. Closing is
 * refused while the window is disabled by SetBusy, unless CloseFromController allowed it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Talvinia.Tools.Route3D.Core;
using Talvinia.Tools.Route3D.Graphics;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfControls = System.Windows.Controls;

namespace Talvinia.Tools.Route3D.UI;

internal sealed class RouteWindow : Window
{
    /// <summary>
    /// Shows the length in display units; _lengthDisplay converts it to and from millimeters.
    /// </summary>
    private readonly TextBox _length = new() { Name = "ManualLength", Text = "1000", Margin = new Thickness(4) };
    private readonly TextBox _maximumLength = new()
    {
        Name = "MaximumLength",
        Margin = new Thickness(4),
        ToolTip = "Maximum length of the slider, in the project units. Default is 10 metres."
    };
    /// <summary>
    /// Converts between millimeters and display text; falls back to millimeters when the
    /// constructor receives null.
    /// </summary>
    private readonly LengthDisplay _lengthDisplay;
    /// <summary>
    /// Caches the last accepted length in millimeters. ReadLength returns it unchanged while the
    /// box still shows _formattedLength, so formatting and parsing again cannot shift the value.
    /// </summary>
    private double _lengthMillimeters = 1000;
    private double _maximumMillimeters = 10000;
    /// <summary>
    /// The text that matches _lengthMillimeters, or _maximumMillimeters for the second field. A
    /// text box that differs from it holds unapplied user input.
    /// </summary>
    private string _formattedLength = "1000";
    private string _formattedMaximum = "10000";
    /// <summary>
    /// Works directly in millimeters. Its Maximum follows _maximumMillimeters, and it stays
    /// disabled until SetGeneratedTarget reports a pipe.
    /// </summary>
    private readonly Slider _lengthSlider = new()
    {
        Minimum = 1,
        Maximum = 10000,
        Value = 1000,
        SmallChange = 1,
        LargeChange = 100,
        IsSnapToTickEnabled = false,
        Margin = new Thickness(4, 0, 4, 4),
        IsEnabled = false,
        ToolTip = "Resize the last generated pipe in the project units"
    };
    /// <summary>
    /// Set while code writes the length box or slider, so the two change handlers do not trigger
    /// each other.
    /// </summary>
    private bool _syncingLength;
    /// <summary>
    /// True only inside SetGeneratedTarget. ScheduleAdjustment, SyncLastRouteLength and
    /// ApplyAxialAngle ignore the control changes it causes.
    /// </summary>
    private bool _syncingGenerated;
    /// <summary>
    /// Whether the last target has a pipe. Adjustments are only scheduled or previewed when this is
    /// set.
    /// </summary>
    private bool _hasGenerated;
    /// <summary>
    /// Whether the last target has an elbow. Without one, requests use a fixed 90° bend and the
    /// axial controls stay disabled.
    /// </summary>
    private bool _hasElbow;
    /// <summary>
    /// The last request sent to preview, or seeded by SetGeneratedTarget. SyncLastRouteLength skips
    /// the preview when a new request == it.
    /// </summary>
    private RouteRequest? _lastAdjustment;
    /// <summary>
    /// Bound in the constructor to FlushPendingAdjustment and invoked through FlushAdjustments.
    /// </summary>
    private System.Action? _flushAdjustment;
    /// <summary>
    /// Receives committed actions: direction buttons, custom direction, undo, finish and window
    /// close.
    /// </summary>
    private readonly Action<RouteRequest> _request;
    /// <summary>
    /// Receives live adjustment requests for the last generated pipe.
    /// </summary>
    private readonly Action<RouteRequest> _preview;
    /// <summary>
    /// Holds the bend angle as editable text; presets from 15 to 90 are added in the constructor.
    /// </summary>
    private readonly ComboBox _angle = new() { IsEditable = true, Text = "90", Margin = new Thickness(4) };
    private readonly TextBox _bearing = new() { Text = "0", Margin = new Thickness(4) };
    /// <summary>
    /// Typed axial angle, applied to _rotation by ApplyAxialAngle on Enter or lost focus. It is
    /// enabled only when the target has an elbow.
    /// </summary>
    private readonly TextBox _axialAngle = new()
    {
        Name = "AxialAngle",
        Text = "0",
        Margin = new Thickness(4),
        IsEnabled = false,
        ToolTip = "Enter the generated elbow's axial angle (0–360°). Press Enter to apply."
    };
    /// <summary>
    /// Step that ApplyAxialStep copies into the rotation slider's tick frequency and change
    /// amounts.
    /// </summary>
    private readonly TextBox _axialStep = new()
    {
        Name = "AxialStep",
        Text = "15",
        Margin = new Thickness(4),
        ToolTip = "Slider increment in degrees (greater than 0, up to 360). Press Enter to apply."
    };
    /// <summary>
    /// Set while ApplyAxialAngle writes _rotation, so the slider handler does not overwrite the
    /// text being applied.
    /// </summary>
    private bool _syncingAxial;
    private readonly Slider _rotation = new()
    {
        Minimum = 0,
        Maximum = 360,
        Value = 0,
        TickFrequency = 15,
        SmallChange = 15,
        LargeChange = 15,
        IsSnapToTickEnabled = true,
        IsEnabled = false,
        Margin = new Thickness(4),
        ToolTip = "Rotate the last generated elbow and its outgoing pipe around the incoming pipe"
    };
    private readonly TextBlock _rotationValue = new() { Text = "0°", HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
    /// <summary>
    /// Throttle timer: ScheduleAdjustment starts it only if it is not running, so a burst of edits
    /// produces one preview 70 ms after the first edit.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _adjustmentTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(70)
    };
    /// <summary>
    /// Set only by CloseFromController; it lets Closing succeed while busy and skips sending Stop.
    /// </summary>
    private bool _allowClose;
    private readonly CheckBox _pick = new() { Content = "Pick length in 3D view", IsChecked = true, Margin = new Thickness(4) };
    private readonly TextBlock _status = new() { Text = "Choose a direction on the ring.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    /// <summary>
    /// A non-finite or non-positive default length falls back to 1000 mm.
    /// </summary>
    public RouteWindow(Action<RouteRequest> request, Action<RouteRequest> preview, double defaultLengthMillimeters = 1000, LengthDisplay? lengthDisplay = null)
    {
        _request = request;
        _preview = preview;
        _lengthDisplay = lengthDisplay ?? LengthDisplay.Millimeters;
        _flushAdjustment = FlushPendingAdjustment;
        double length = double.IsFinite(defaultLengthMillimeters) && defaultLengthMillimeters > 0
            ? defaultLengthMillimeters
            : 1000;
        _lengthMillimeters = length;
        _formattedLength = _lengthDisplay.Format(length);
        _length.Text = _formattedLength;
        _formattedMaximum = _lengthDisplay.Format(_maximumMillimeters);
        _maximumLength.Text = _formattedMaximum;
        // May raise the maximum: a default of 12000 makes _maximumMillimeters and the slider
        // maximum 12000.
        SetLengthSlider(length);
        // Accepts only text that parses to a positive, finite value no larger than the maximum.
        // Any other text leaves the cache alone, so ReadLength later parses it again and throws.
        _length.TextChanged += (_, _) =>
        {
            if (_syncingLength)
                return;
            var parsed = _lengthDisplay.Parse(_length.Text);
            if (parsed is { } value && double.IsFinite(value) && value > 0 && value <= _maximumMillimeters)
            {
                _lengthMillimeters = parsed.Value;
                // Keeps the text as typed rather than reformatting it, so ReadLength recognises it
                // and returns the cached millimeters.
                _formattedLength = _length.Text;
                SetLengthSlider(parsed.Value);
                ScheduleAdjustment();
            }
        };
        // Writes the formatted value into the text box under _syncingLength, so the TextChanged
        // handler returns early instead of parsing it back.
        _lengthSlider.ValueChanged += (_, args) =>
        {
            if (_syncingLength)
                return;
            _syncingLength = true;
            try
            {
                _lengthMillimeters = args.NewValue;
                _formattedLength = _lengthDisplay.Format(args.NewValue);
                _length.Text = _formattedLength;
            }
            finally
            {
                _syncingLength = false;
            }
            ScheduleAdjustment();
        };
        Title = "Talvinia · 3D Route";
        Width = 280;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(243, 246, 249));
        var toolPanel = new StackPanel { Margin = new Thickness(12), Background = Background };
        toolPanel.Children.Add(new TextBlock
        {
            Text = "ELBOW DIRECTION",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(4)
        });
        // The colour ring has radius 75 around (120,110). Y is subtracted because canvas Y grows
        // downward, so 0° points right and 90° points up. The whole canvas is scaled to 72%.
        var ring = new WpfCanvas { Width = 240, Height = 220, LayoutTransform = new ScaleTransform(0.72, 0.72) };
        // 192 segments of π/96 rad (1.875°) each. Each segment is coloured by its mid-angle, e.g.
        // segment 0 uses 0.9375°.
        for (int i = 0; i < 192; i++)
        {
            double start = i * System.Math.PI / 96;
            double end = (i + 1) * System.Math.PI / 96;
            ring.Children.Add(new Line
            {
                X1 = 120 + 75 * System.Math.Cos(start),
                Y1 = 110 - 75 * System.Math.Sin(start),
                X2 = 120 + 75 * System.Math.Cos(end),
                Y2 = 110 - 75 * System.Math.Sin(end),
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stroke = new SolidColorBrush(CompassPalette.RingColor((i + 0.5) * 360 / 192))
            });
        }
        // Eight tick marks every 45° from radius 69 to 75. Even indexes (the cardinals) use
        // CardinalBrush(i/2); odd ones use SeaGreen.
        for (int i = 0; i < 8; i++)
        {
            double angle = i * System.Math.PI / 4;
            ring.Children.Add(new Line
            {
                X1 = 120 + 69 * System.Math.Cos(angle),
                Y1 = 110 - 69 * System.Math.Sin(angle),
                X2 = 120 + 75 * System.Math.Cos(angle),
                Y2 = 110 - 75 * System.Math.Sin(angle),
                Stroke = i % 2 == 0
                    ? CompassPalette.CardinalBrush(i / 2)
                    : Brushes.SeaGreen
            });
        }
        // Four spokes from the centre to the ring along 0°, 90°, 180° and 270°.
        for (int i = 0; i < 4; i++)
        {
            double angle = i * System.Math.PI / 2;
            ring.Children.Add(new Line
            {
                X1 = 120,
                Y1 = 110,
                X2 = 120 + 75 * System.Math.Cos(angle),
                Y2 = 110 - 75 * System.Math.Sin(angle),
                Stroke = CompassPalette.CardinalBrush(i),
                StrokeThickness = 1.5
            });
        }
        // Eight direction buttons at 45° steps on radius 80. Subtracting 12, half the 24-px
        // button, centres each one on its point: 90° gives left 108, top 18.
        for (int degrees = 0; degrees < 360; degrees += 45)
        {
            // Copied into a per-iteration local so each Click lambda captures its own angle rather
            // than the shared loop variable.
            double bearing = degrees;
            var button = new Button
            {
                Width = 24,
                Height = 24,
                Content = new Ellipse { Width = 10, Height = 10, Fill = degrees % 90 == 0 ? CompassPalette.CardinalBrush(degrees / 90) : CompassPalette.SplitBrush(degrees / 90) },
                ToolTip = $"Direction around pipe: {bearing}°"
            };
            WpfCanvas.SetLeft(button, 108 + 80 * System.Math.Cos(bearing * System.Math.PI / 180));
            WpfCanvas.SetTop(button, 98 - 80 * System.Math.Sin(bearing * System.Math.PI / 180));
            button.Click += (_, _) => Run(() => Settings(RoutingDirection.Custom, bearing));
            ring.Children.Add(button);
        }
        // Centre button at (108,98), the ring's centre, requests a Forward route, which Settings
        // fixes at a 90° bend.
        var fwd = new Button
        {
            Width = 24,
            Height = 24,
            Content = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Magenta },
            ToolTip = "Forward"
        };
        WpfCanvas.SetLeft(fwd, 108);
        WpfCanvas.SetTop(fwd, 98);
        fwd.Click += (_, _) => Run(() => Settings(RoutingDirection.Forward));
        ring.Children.Add(fwd);
        toolPanel.Children.Add(ring);
        // Both text blocks share one grid cell; the value is right-aligned opposite the caption.
        var adjustments = new WpfControls.Grid { Margin = new Thickness(4, 0, 4, 0) };
        adjustments.Children.Add(new TextBlock { Text = "Elbow axial rotation" });
        adjustments.Children.Add(_rotationValue);
        toolPanel.Children.Add(adjustments);
        var axialEntry = new WpfControls.Grid();
        axialEntry.ColumnDefinitions.Add(new WpfControls.ColumnDefinition());
        axialEntry.ColumnDefinitions.Add(new WpfControls.ColumnDefinition());
        var angleEntry = new StackPanel();
        angleEntry.Children.Add(new TextBlock { Text = "Angle (°)", Margin = new Thickness(4, 2, 4, 0) });
        angleEntry.Children.Add(_axialAngle);
        var stepEntry = new StackPanel();
        stepEntry.Children.Add(new TextBlock { Text = "Step (°)", Margin = new Thickness(4, 2, 4, 0) });
        stepEntry.Children.Add(_axialStep);
        WpfControls.Grid.SetColumn(stepEntry, 1);
        axialEntry.Children.Add(angleEntry);
        axialEntry.Children.Add(stepEntry);
        toolPanel.Children.Add(axialEntry);
        toolPanel.Children.Add(_rotation);
        var axialScale = new WpfControls.Grid { Margin = new Thickness(4, 0, 4, 2) };
        axialScale.Children.Add(new TextBlock { Text = "0°", FontSize = 10 });
        axialScale.Children.Add(new TextBlock { Text = "360°", FontSize = 10, HorizontalAlignment = System.Windows.HorizontalAlignment.Right });
        toolPanel.Children.Add(axialScale);
        _adjustmentTimer.Tick += (_, _) => SyncLastRouteLength();
        // Updates the label and, unless ApplyAxialAngle is writing, the typed angle, then asks for
        // a throttled preview.
        _rotation.ValueChanged += (_, _) =>
        {
            _rotationValue.Text = $"{_rotation.Value:0.########}°";
            if (!_syncingAxial)
                _axialAngle.Text = _rotation.Value.ToString("0.########", CultureInfo.CurrentCulture);
            ScheduleAdjustment();
        };
        _axialAngle.LostFocus += (_, _) => ApplyAxialAngle();
        _axialAngle.KeyDown += (_, args) =>
        {
            if (args.Key == System.Windows.Input.Key.Enter)
            {
                ApplyAxialAngle();
                args.Handled = true;
            }
        };
        _axialStep.LostFocus += (_, _) => ApplyAxialStep();
        _axialStep.KeyDown += (_, args) =>
        {
            if (args.Key == System.Windows.Input.Key.Enter)
            {
                ApplyAxialStep();
                args.Handled = true;
            }
        };
        // Releasing the mouse on either slider previews immediately instead of waiting for the
        // timer tick.
        _rotation.PreviewMouseLeftButtonUp += (_, _) => SyncLastRouteLength();
        _lengthSlider.PreviewMouseLeftButtonUp += (_, _) => SyncLastRouteLength();
        toolPanel.Children.Add(new TextBlock { Text = "Elbow angle (degrees)", Margin = new Thickness(4) });
        foreach (var preset in new[] { 15d, 30, 45, 60, 90 })
            _angle.Items.Add(preset.ToString(CultureInfo.CurrentCulture));
        toolPanel.Children.Add(_angle);
        // The editable combo's inner text box raises TextBoxBase.TextChanged, which bubbles up.
        // AddHandler catches typed angles that SelectionChanged would miss.
        _angle.AddHandler(
            TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler((_, _) => ScheduleAdjustment()));
        _angle.SelectionChanged += (_, _) => ScheduleAdjustment();
        toolPanel.Children.Add(new TextBlock { Text = "Direction around pipe (0° right, 90° up)", Margin = new Thickness(4) });
        toolPanel.Children.Add(_bearing);
        _bearing.TextChanged += (_, _) => ScheduleAdjustment();
        var custom = new Button { Content = "Use custom direction", Margin = new Thickness(4) };
        // Number throws on unparsable bearing text; Run catches the exception and shows its
        // message in the status line.
        custom.Click += (_, _) => Run(() => Settings(RoutingDirection.Custom, Number(_bearing.Text, "direction")));
        toolPanel.Children.Add(custom);
        toolPanel.Children.Add(_pick);
        toolPanel.Children.Add(new TextBlock { Text = "Generated pipe length", Margin = new Thickness(4) });
        var lengthGrid = new WpfControls.Grid();
        lengthGrid.ColumnDefinitions.Add(new WpfControls.ColumnDefinition());
        lengthGrid.ColumnDefinitions.Add(new WpfControls.ColumnDefinition());
        lengthGrid.RowDefinitions.Add(new WpfControls.RowDefinition { Height = GridLength.Auto });
        lengthGrid.RowDefinitions.Add(new WpfControls.RowDefinition { Height = GridLength.Auto });
        var lengthLabel = new TextBlock { Text = "Length (" + _lengthDisplay.Label + ")", Margin = new Thickness(4, 0, 4, 0), TextWrapping = TextWrapping.Wrap };
        var maximumLabel = new TextBlock { Text = "Maximum length (" + _lengthDisplay.Label + ")", Margin = new Thickness(4, 0, 4, 0), TextWrapping = TextWrapping.Wrap };
        WpfControls.Grid.SetColumn(maximumLabel, 1);
        WpfControls.Grid.SetRow(_length, 1);
        WpfControls.Grid.SetColumn(_maximumLength, 1);
        WpfControls.Grid.SetRow(_maximumLength, 1);
        lengthGrid.Children.Add(lengthLabel);
        lengthGrid.Children.Add(maximumLabel);
        lengthGrid.Children.Add(_length);
        lengthGrid.Children.Add(_maximumLength);
        toolPanel.Children.Add(lengthGrid);
        _maximumLength.LostFocus += (_, _) => ApplyMaximumLength();
        _maximumLength.KeyDown += (_, args) =>
        {
            if (args.Key == System.Windows.Input.Key.Enter)
            {
                ApplyMaximumLength();
                args.Handled = true;
            }
        };
        toolPanel.Children.Add(_lengthSlider);
        toolPanel.Children.Add(_status);
        var undo = new Button { Content = "Undo Last Route", Margin = new Thickness(4) };
        // Undo carries a fixed length of 1000 and a 90° bend, plus the current rotation rounded to
        // whole degrees.
        undo.Click += (_, _) => Run(() => new RouteRequest(RoutingDirection.Undo, 1000, 90, 0, true, System.Math.Round(_rotation.Value)));
        toolPanel.Children.Add(undo);
        var finish = new Button { Content = "Finish", Margin = new Thickness(4) };
        finish.Click += (_, _) => Run(() => new RouteRequest(RoutingDirection.Stop, 1000, 90, 0, true, 0));
        toolPanel.Children.Add(finish);
        // Refreshed after the license prompt closes, so the text reflects any change made there.
        var licenseStatus = new TextBlock
        {
            Text = LicensingManager.GetStatusText(),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(26, 122, 116)),
            Margin = new Thickness(4, 0, 8, 0)
        };
        var license = new Button { Content = "License", Width = 90, Height = 28 };
        license.Click += (_, _) =>
        {
            LicenseUi.Prompt(this);
            licenseStatus.Text = LicensingManager.GetStatusText();
        };
        var licenseRow = new WpfControls.Grid { Margin = new Thickness(4, 10, 4, 0) };
        licenseRow.ColumnDefinitions.Add(new WpfControls.ColumnDefinition());
        licenseRow.ColumnDefinitions.Add(new WpfControls.ColumnDefinition { Width = GridLength.Auto });
        WpfControls.Grid.SetColumn(license, 1);
        licenseRow.Children.Add(licenseStatus);
        licenseRow.Children.Add(license);
        toolPanel.Children.Add(licenseRow);
        Content = toolPanel;
        // While busy, a user close is cancelled. When enabled, pending edits are previewed first
        // and then Stop is sent through the constructor's request argument. A controller close
        // only stops the timer.
        Closing += (_, args) =>
        {
            if (_allowClose || IsEnabled)
            {
                if (!_allowClose)
                {
                    SyncLastRouteLength();
                    request(new RouteRequest(RoutingDirection.Stop, 1000, 90, 0, true, 0));
                }
                else
                {
                    _adjustmentTimer.Stop();
                }
                return;
            }
            args.Cancel = true;
        };
    }

    public double MaximumLengthMillimeters => _maximumMillimeters;

    /// <summary>
    /// Builds the request for a direction button. ReadLength and Number throw
    /// InvalidOperationException on bad input, which Run reports. Forward ignores the typed bend
    /// and uses 90.
    /// </summary>
    public RouteRequest Settings(RoutingDirection direction, double bearing = 0)
    {
        return new RouteRequest(
            direction,
            ReadLength(),
            direction == RoutingDirection.Forward ? 90 : Number(_angle.Text, "elbow angle"),
            bearing,
            _pick.IsChecked == true,
            0);
    }

    /// <summary>
    /// Builds a Custom request for a given length with the current rotation. The typed bend is used
    /// only when the target has an elbow; otherwise the bend is 90.
    /// </summary>
    public RouteRequest GeneratedSettings(double lengthMillimeters)
    {
        return new RouteRequest(
            RoutingDirection.Custom,
            lengthMillimeters,
            _hasElbow ? Number(_angle.Text, "elbow angle") : 90,
            0,
            false,
            _rotation.Value);
    }

    /// <summary>
    /// Parses with the current culture, so in a comma-decimal culture "1,5" gives 1.5. Text such as
    /// "Infinity" that parses to a non-finite value is rejected as well.
    /// </summary>
    private static double Number(string text, string label)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || !double.IsFinite(value))
            throw new InvalidOperationException("Enter a valid " + label + ".");
        return value;
    }

    /// <summary>
    /// Stopping the timer and disabling the window keeps previews from firing during placement.
    /// ScheduleAdjustment and SyncLastRouteLength both return early while IsEnabled is false.
    /// </summary>
    public void SetBusy(bool value, string? message = null)
    {
        if (value)
            _adjustmentTimer.Stop();
        IsEnabled = !value;
        _status.Text = value
            ? message ?? "Click ahead along the orange guide. Esc cancels placement."
            : _hasGenerated ? "Drag the orange endpoint square or use the sliders." : "Create a pipe to enable its adjustment sliders.";
    }

    public void ShowStatus(string message) => _status.Text = message;

    public void FlushAdjustments() => _flushAdjustment?.Invoke();

    /// <summary>
    /// Applies the maximum first, so a length typed up to a newly raised maximum passes
    /// ReadLength's check. The axial angle and step come next, then one preview carries everything.
    /// </summary>
    private void FlushPendingAdjustment()
    {
        ApplyMaximumLength();
        ApplyAxialAngle();
        ApplyAxialStep();
        SyncLastRouteLength();
    }

    /// <summary>
    /// Called with the generated pipe's actual values. Setting the controls here raises their
    /// change handlers, which return early because _syncingGenerated is set. Seeding
    /// _lastAdjustment lets SyncLastRouteLength skip a request that == it.
    /// </summary>
    public void SetGeneratedTarget(double length, double axial, double bend, bool hasPipe, bool hasElbow)
    {
        _adjustmentTimer.Stop();
        _syncingGenerated = true;
        try
        {
            _hasGenerated = hasPipe;
            _hasElbow = hasElbow;
            _lengthSlider.IsEnabled = hasPipe;
            _rotation.IsEnabled = hasElbow;
            _axialAngle.IsEnabled = hasElbow;
            if (hasPipe)
            {
                _syncingLength = true;
                _lengthMillimeters = length;
                _formattedLength = _lengthDisplay.Format(length);
                _length.Text = _formattedLength;
                SetLengthSlider(length);
                _syncingLength = false;
                _rotation.Value = axial;
                _axialAngle.Text = axial.ToString("0.########", CultureInfo.CurrentCulture);
                if (hasElbow)
                    _angle.Text = bend.ToString("0.######", CultureInfo.CurrentCulture);
                // ReadLength returns the cached length here, because the text was just set to
                // _formattedLength.
                _lastAdjustment = new RouteRequest(
                    RoutingDirection.Custom,
                    ReadLength(),
                    hasElbow ? Number(_angle.Text, "elbow angle") : 90,
                    0,
                    false,
                    _rotation.Value);
            }
            else
            {
                _lastAdjustment = null;
            }
            _status.Text = hasPipe
                ? "Drag the orange endpoint square or use the sliders."
                : "Create a pipe to enable its adjustment sliders.";
        }
        finally
        {
            // Reset again in finally so an exception cannot leave the handlers silenced.
            _syncingLength = false;
            _syncingGenerated = false;
        }
    }

    /// <summary>
    /// Widens the slider range to fit the value, never narrowing it. A value of 0.5 lowers Minimum
    /// to 0.5; a value above the maximum raises it and updates the maximum box.
    /// </summary>
    private void SetLengthSlider(double value)
    {
        _syncingLength = true;
        try
        {
            _lengthSlider.Minimum = System.Math.Min(_lengthSlider.Minimum, value);
            if (value > _maximumMillimeters)
            {
                _maximumMillimeters = value;
                _formattedMaximum = _lengthDisplay.Format(value);
                _maximumLength.Text = _formattedMaximum;
            }
            _lengthSlider.Maximum = _maximumMillimeters;
            _lengthSlider.Value = value;
        }
        finally
        {
            _syncingLength = false;
        }
    }

    /// <summary>
    /// Uses the cache when the text is unchanged. Otherwise it parses the text and throws unless
    /// the result is positive, finite and no larger than the maximum.
    /// </summary>
    private double ReadLength()
    {
        if (_length.Text == _formattedLength)
            return _lengthMillimeters;
        var parsed = _lengthDisplay.Parse(_length.Text);
        if (parsed is not > 0 || !double.IsFinite(parsed.Value) || parsed.Value > _maximumMillimeters)
            throw new InvalidOperationException("Enter a positive project-unit length within the configured maximum.");
        return parsed.Value;
    }

    public void CloseFromController()
    {
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Flushes any pending preview for the current pipe before the new action. Exceptions from
    /// building or sending the request go to the status line.
    /// </summary>
    private void Run(Func<RouteRequest> create)
    {
        try
        {
            SyncLastRouteLength();
            _request(create());
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Runs only for an enabled window with a generated target, outside SetGeneratedTarget. A
    /// running timer is left as is, so the delay is not extended.
    /// </summary>
    private void ScheduleAdjustment()
    {
        if (_syncingGenerated || !_hasGenerated || !IsEnabled || _adjustmentTimer.IsEnabled)
            return;
        _adjustmentTimer.Start();
    }

    /// <summary>
    /// Builds a Custom preview request and sends it only when it differs from _lastAdjustment.
    /// Bends outside 2–95° are dropped, e.g. 120 is never previewed. Parse errors are swallowed, so
    /// half-typed input stays silent.
    /// </summary>
    private void SyncLastRouteLength()
    {
        _adjustmentTimer.Stop();
        if (!IsEnabled || !_hasGenerated || _syncingGenerated)
            return;
        try
        {
            var request = new RouteRequest(
                RoutingDirection.Custom,
                ReadLength(),
                _hasElbow ? Number(_angle.Text, "elbow angle") : 90,
                0,
                false,
                _rotation.Value);
            if (request.Length <= 0 || request.BendAngle < 2 || request.BendAngle > 95)
                return;
            if (request == _lastAdjustment)
                return;
            _lastAdjustment = request;
            _preview(request);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Rejects maximums below the current length: with a length of 1500, a maximum of 1200 is
    /// refused and the old text restored. Valid values update the cache and the slider under
    /// _syncingLength.
    /// </summary>
    private void ApplyMaximumLength()
    {
        if (_maximumLength.Text == _formattedMaximum)
            return;
        var parsed = _lengthDisplay.Parse(_maximumLength.Text);
        if (parsed is not > 0 || !double.IsFinite(parsed.Value) || parsed.Value < _lengthMillimeters)
        {
            _status.Text = "Maximum length must be positive and at least the current pipe length.";
            _maximumLength.Text = _formattedMaximum;
            return;
        }
        _syncingLength = true;
        try
        {
            _maximumMillimeters = parsed.Value;
            _lengthSlider.Maximum = parsed.Value;
            _formattedMaximum = _lengthDisplay.Format(parsed.Value);
            _maximumLength.Text = _formattedMaximum;
        }
        finally
        {
            _syncingLength = false;
        }
    }

    /// <summary>
    /// Ignored when there is no elbow. Invalid or out-of-range text restores the slider's value and
    /// sets a status message. Valid values drive the slider and are then previewed immediately.
    /// </summary>
    private void ApplyAxialAngle()
    {
        if (!_hasElbow || _syncingGenerated)
            return;
        if (!double.TryParse(_axialAngle.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ||
            !double.IsFinite(value) || value is < 0 or > 360)
        {
            _status.Text = "Enter an axial angle between 0° and 360°.";
            _axialAngle.Text = _rotation.Value.ToString("0.########", CultureInfo.CurrentCulture);
            return;
        }
        _syncingAxial = true;
        try
        {
            _rotation.Value = value;
            _axialAngle.Text = value.ToString("0.########", CultureInfo.CurrentCulture);
        }
        finally
        {
            _syncingAxial = false;
        }
        SyncLastRouteLength();
    }

    /// <summary>
    /// Invalid steps restore the text from SmallChange. A valid step, e.g. 10, sets the tick
    /// spacing to 10°, so the snapping slider moves through 0, 10, …, 360.
    /// </summary>
    private void ApplyAxialStep()
    {
        if (!double.TryParse(_axialStep.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ||
            !double.IsFinite(value) || value is <= 0 or > 360)
        {
            _status.Text = "Enter a step greater than 0° and no more than 360°.";
            _axialStep.Text = _rotation.SmallChange.ToString("0.########", CultureInfo.CurrentCulture);
            return;
        }
        _rotation.TickFrequency = value;
        _rotation.SmallChange = value;
        _rotation.LargeChange = value;
        _axialStep.Text = value.ToString("0.########", CultureInfo.CurrentCulture);
    }
}
