/*
 * Lets the user name two device variables and an optional osc_t value, sends them over the serial
 * link as "va" commands, then downloads the captured samples and shows them in a table and a
 * ScottPlot chart. GraphService raises GraphReady with a GraphData. OnGraphReady keeps it as
 * _lastData, refills the bound rows and redraws the chart in time mode or X-Y mode. Theme changes,
 * mode switches and mouse hover reuse _lastData instead of downloading again. The refresh button
 * and the auto-mode DispatcherTimer both go through RequestDownload. Closing saves the text fields
 * to AppState, stops the timer and disposes the GraphService.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using IxbeRia.Models;
using IxbeRia.Services;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;

namespace IxbeRia.Views;

/// <summary>
/// 串行数据绘图窗口。OSC 方式订阅变量，下载两通道数据并绘制：
///   默认 —— 时间-变量 图（两条曲线 + 右侧副坐标轴）；
///   X-Y —— 变量2 对 变量1 的曲线。
/// </summary>
public partial class GraphWindow : Window
{
    /// <summary>
    /// Read on every access, so the palette and curve colours always match the theme that is active
    /// at draw time rather than at construction.
    /// </summary>
    private static bool Dark => ThemeService.Current == "dark";
    // 曲线主色：淡色 #CC0000 / 暗色 #FF6B6B；变量2 蓝色：淡色 #0033CC / 暗色 #6CA0FF
    private static string ColorRed => Dark ? "#FF6B6B" : "#CC0000";
    private static string ColorBlue => Dark ? "#6CA0FF" : "#0033CC";

    private readonly SerialService _serial;
    private readonly AppState _state;
    /// <summary>
    /// Created per window and owned by it; the Closed handler disposes it.
    /// </summary>
    private readonly GraphService _graph;

    /// <summary>
    /// Bound to the data grid and refilled on every GraphReady, so the table and CSV export always
    /// show the last download.
    /// </summary>
    private readonly ObservableCollection<GraphPoint> _rows = new();
    private readonly DispatcherTimer _autoTimer;
    /// <summary>
    /// Null until the first successful download; it is kept so redraws, hover lookup and mode
    /// toggles can work without reading the device again.
    /// </summary>
    private GraphData? _lastData;
    /// <summary>
    /// Created on the first time-mode draw and reused afterwards, so repeated redraws do not add
    /// further right axes.
    /// </summary>
    private IYAxis? _rightAxis;

    public GraphWindow(SerialService serial, AppState state)
    {
        // Must run first: every named control used below only exists after the XAML is loaded.
        InitializeComponent();
        UiScaleService.Attach(this);
        WindowChromeService.Attach(this);
        _serial = serial;
        _state = state;
        _graph = new GraphService(serial, state);
        // Subscribed before any download can be started, so no result can arrive unhandled.
        _graph.GraphReady += OnGraphReady;
        _graph.Failed += OnFailed;

        GridData.ItemsSource = _rows;
        TextReg1.Text = _state.Osc1Reg;
        TextReg2.Text = _state.Osc2Reg;
        TextOscT.Text = _state.OscTReg;

        _autoTimer = new DispatcherTimer();
        _autoTimer.Tick += (_, _) => AutoTick();

        InitPlotStyle();
        // ThemeService.Changed is static, so this subscription is removed in the Closed handler;
        // otherwise the event would keep a reference to the closed window and keep redrawing it.
        ThemeService.Changed += OnThemeChanged;

        Closed += (_, _) =>
        {
            ThemeService.Changed -= OnThemeChanged;
            _state.Osc1Reg = TextReg1.Text;
            _state.Osc2Reg = TextReg2.Text;
            _state.OscTReg = TextOscT.Text;
            _autoTimer.Stop();
            _graph.Dispose();
        };
    }

    // 初始化绘图区：底部坐标轴标题 Time (ms)，并套用主题色
    private void InitPlotStyle()
    {
        var p = Plot.Plot;
        p.Axes.Bottom.Label.Text = "Time (ms)";
        ApplyPlotTheme(p);
        Plot.Refresh();
    }

    // 让主题色进入 ScottPlot（图表背景 / 坐标轴 / 网格 / 图例），会自动跟随切换
    private static void ApplyPlotTheme(Plot p)
    {
        if (Dark)
        {
            p.FigureBackground.Color = Color.FromHex("#0D2542");
            p.DataBackground.Color = Color.FromHex("#041322");
            p.Axes.Color(Color.FromHex("#9DB6D0"));
            p.Grid.MajorLineColor = Color.FromHex("#1D4370");
            p.Legend.BackgroundColor = Color.FromHex("#0A1E36");
            p.Legend.FontColor = Color.FromHex("#E6EDF5");
            p.Legend.OutlineColor = Color.FromHex("#4F7BA8");
        }
        else
        {
            p.FigureBackground.Color = Color.FromHex("#FFFFFF");
            p.DataBackground.Color = Color.FromHex("#FFFFFF");
            p.Axes.Color(Color.FromHex("#1B2733"));
            p.Grid.MajorLineColor = Color.FromHex("#E5E7EB");
            p.Legend.BackgroundColor = Color.FromHex("#FFFFFF");
            p.Legend.FontColor = Color.FromHex("#1B2733");
            p.Legend.OutlineColor = Color.FromHex("#D3DCE6");
        }
    }

    /// <summary>
    /// Curve colours come from ColorRed/ColorBlue at draw time, so existing data is fully redrawn
    /// rather than only re-themed.
    /// </summary>
    private void OnThemeChanged()
    {
        // 主题切换时重绘（已有数据则按当前模式重画一遍）
        ApplyPlotTheme(Plot.Plot);
        if (_lastData != null) OnGraphReady(_lastData);
        else Plot.Refresh();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RequestDownload();

    private void RequestDownload()
    {
        if (!_serial.IsOpen) { LabelStatus.Text = LocalizationService.T("Common.Msg.NotConnected"); return; }
        // A request made while a read is running is dropped, not queued, so an auto interval
        // shorter than a download simply skips ticks.
        if (_graph.IsReading) return;
        LabelStatus.Text = LocalizationService.T("Graph.Msg.Reading");
        _graph.StartDownload();
    }

    /// <summary>
    /// The text fields are saved to AppState before the connection check, so they persist even when
    /// nothing is sent.
    /// </summary>
    private void StartRecord_Click(object sender, RoutedEventArgs e)
    {
        _state.Osc1Reg = TextReg1.Text;
        _state.Osc2Reg = TextReg2.Text;
        _state.OscTReg = TextOscT.Text;
        if (!_serial.IsOpen) { LabelStatus.Text = LocalizationService.T("Common.Msg.NotConnected"); return; }
        var prefix = _state.RemoteAddress;
        // The values of osc_1 and osc_2 are sent quoted, e.g. text abc gives `<prefix>va osc_1
        // "abc"` followed by a carriage return; osc_t is sent unquoted and only when its field is
        // not blank.
        _serial.SendString($"{prefix}va osc_1 \"{TextReg1.Text}\"\r");
        _serial.SendString($"{prefix}va osc_2 \"{TextReg2.Text}\"\r");
        if (!string.IsNullOrWhiteSpace(TextOscT.Text))
            _serial.SendString($"{prefix}va osc_t {TextOscT.Text}\r");
        LabelStatus.Text = LocalizationService.T("Graph.Msg.RecordStarted");
    }

    // 显示 / 隐藏表格面板
    private bool _tableVisible = true;
    /// <summary>
    /// Width restored when the table is shown again; starts at 280 and is updated each time the
    /// table is hidden.
    /// </summary>
    private double _tableWidth = 280;

    private void ToggleTable_Click(object sender, RoutedEventArgs e)
    {
        _tableVisible = !_tableVisible;
        if (_tableVisible)
        {
            ColSplitter.Width = GridLength.Auto;
            ColTable.Width = new GridLength(_tableWidth);
            Splitter.Visibility = Visibility.Visible;
            BorderTable.Visibility = Visibility.Visible;
            ButtonToggleTable.Content = LocalizationService.T("Graph.ButtonToggleTable.Content");
        }
        else
        {
            // The width is remembered only when it is an absolute value above 20, so a star/auto
            // width or a panel dragged almost shut is not restored later.
            if (ColTable.Width.IsAbsolute && ColTable.Width.Value > 20) _tableWidth = ColTable.Width.Value;
            ColSplitter.Width = new GridLength(0);
            ColTable.Width = new GridLength(0);
            Splitter.Visibility = Visibility.Collapsed;
            BorderTable.Visibility = Visibility.Collapsed;
            ButtonToggleTable.Content = LocalizationService.T("Graph.ButtonToggleTable.Show");
        }
    }

    /// <summary>
    /// Draws one download. It is called by GraphService, on theme change and on mode change, so it
    /// must rebuild everything from data alone.
    /// </summary>
    private void OnGraphReady(GraphData data)
    {
        _lastData = data;
        _rows.Clear();
        foreach (var pt in data.Points) _rows.Add(pt);
        // Blank names fall back to fixed English headers, which the CSV export also uses as its
        // column titles.
        ColV1.Header = string.IsNullOrWhiteSpace(data.Var1Name) ? "Var 1" : data.Var1Name;   // 变量名作列头
        ColV2.Header = string.IsNullOrWhiteSpace(data.Var2Name) ? "Var 2" : data.Var2Name;
        var p = Plot.Plot;
        // Clears previous curves before the new ones are added; without this each redraw would
        // stack another set.
        p.Clear();

        // Samples become parallel arrays: t for the time axis, v1 and v2 for the two variables.
        double[] t = data.Points.Select(q => q.Time).ToArray();
        double[] v1 = data.Points.Select(q => q.V1).ToArray();
        double[] v2 = data.Points.Select(q => q.V2).ToArray();

        // X-Y mode plots V2 against V1 with markers, because the curve may double back and points
        // show where samples lie.
        if (CheckXYMode.IsChecked == true)
        {
            // 变量2 对 变量1
            var s = p.Add.Scatter(v1, v2);
            s.LineWidth = 1;               // 细连线...
            s.MarkerSize = 3;              // ...带数据点
            s.Color = Color.FromHex(ColorBlue);
            s.LegendText = $"{data.Var2Name} = f({data.Var1Name})";
            ApplyPlotTheme(p);             // 先套主题色（会重置坐标轴色）
            p.Axes.Left.Label.Text = data.Var2Name;             // 左侧=变量2
            p.Axes.Left.Label.ForeColor = Color.FromHex(ColorBlue);
            p.Axes.Bottom.Label.Text = data.Var1Name;           // 底部=变量1
            // The right axis stays on the plot in X-Y mode; only its title is blanked.
            if (_rightAxis != null) _rightAxis.Label.Text = "";  // 隐藏副轴标题
            // X-Y 模式紧凑边距
            p.Axes.Margins(0.06, 0.06, 0.08, 0.08);
        }
        else
        {
            // 经典：变量1 曲线(主坐标轴) + 变量2 曲线(右侧副坐标轴)
            var l1 = p.Add.Scatter(t, v1);
            l1.LineWidth = 1;
            l1.MarkerSize = 0;
            l1.Color = Color.FromHex(ColorRed);
            l1.LegendText = data.Var1Name;

            // The axis is created once and then only re-labelled.
            _rightAxis ??= p.Axes.AddRightAxis();
            var ax2 = _rightAxis;
            var l2 = p.Add.Scatter(t, v2);
            l2.LineWidth = 1;
            l2.MarkerSize = 0;
            l2.Color = Color.FromHex(ColorBlue);
            l2.LegendText = data.Var2Name;
            // Binding the second curve to the right axis lets the two variables scale
            // independently even when their ranges differ widely.
            l2.Axes.YAxis = ax2;
            ApplyPlotTheme(p);             // 先套主题色（会重置坐标轴色）
            p.Axes.Left.Label.Text = data.Var1Name;             // 左侧=变量1
            p.Axes.Left.Label.ForeColor = Color.FromHex(ColorRed);
            ax2.Label.Text = data.Var2Name;                     // 右侧=变量2
            ax2.Label.ForeColor = Color.FromHex(ColorBlue);
            p.Axes.Bottom.Label.Text = "Time (ms)";
            // 经典模式紧凑边距
            p.Axes.Margins(0.005, 0.02, 0.08, 0.08);
        }

        // Runs after the margins are set, so autoscale fits the new data within those margins.
        p.Axes.AutoScale();
        Plot.Refresh();
        // Shows the point count and the sample time with up to three decimals, e.g. 0.5 stays 0.5
        // and 0.12345 becomes 0.123.
        LabelStatus.Text = string.Format(LocalizationService.T("Graph.Msg.PointsSummary"), data.Points.Count, data.SampleTimeMs.ToString("0.###"));
    }

    private void GraphMode_Changed(object sender, RoutedEventArgs e)
    {
        LabelSubtitle.Text = CheckXYMode.IsChecked == true ? LocalizationService.T("Graph.LabelSubtitle.XYMode") : LocalizationService.T("Graph.LabelSubtitle.Text");
        if (_lastData != null) OnGraphReady(_lastData);
    }

    private void OnFailed()
    {
        LabelStatus.Text = LocalizationService.T("Graph.Msg.NoData");
    }

    // 鼠标悬停在绘图区：定位最近采样点，浮层显示 t / 变量1 / 变量2
    private void Plot_MouseMove(object sender, MouseEventArgs e)
    {
        // With no data the tip is hidden and the search is skipped, so pts[0] below is never read
        // from an empty list.
        if (_lastData == null || _lastData.Points.Count == 0) { HoverTip.Visibility = Visibility.Collapsed; return; }
        var wpf = e.GetPosition(Plot);
        // WPF positions are in device-independent units, and ScottPlot works in physical pixels.
        // At scale 1.5 the position (100, 40) becomes pixel (150, 60).
        var scale = Plot.DisplayScale;
        var pixel = new Pixel(wpf.X * scale, wpf.Y * scale);
        var coords = Plot.Plot.GetCoordinates(pixel);
        var pts = _lastData.Points;
        int bestIdx = 0;
        double bestDist = double.MaxValue;
        bool xy = CheckXYMode.IsChecked == true;
        // This is a linear scan. In time mode it compares only the time of each sample with the
        // cursor X coordinate; in X-Y mode the curve can turn back, so each plotted point is
        // measured in pixels from the cursor. The first sample wins a tie.
        for (int i = 0; i < pts.Count; i++)
        {
            var d = xy ? pixel.DistanceFrom(Plot.Plot.GetPixel(new Coordinates(pts[i].V1, pts[i].V2)))
                       : Math.Abs(pts[i].Time - coords.X);
            if (d < bestDist) { bestDist = d; bestIdx = i; }
        }
        var q = pts[bestIdx];
        // Blank names fall back to localised labels here, while the grid headers use fixed "Var
        // 1"/"Var 2".
        var n1 = string.IsNullOrWhiteSpace(_lastData.Var1Name) ? LocalizationService.T("Graph.ColV1.Header") : _lastData.Var1Name;
        var n2 = string.IsNullOrWhiteSpace(_lastData.Var2Name) ? LocalizationService.T("Graph.ColV2.Header") : _lastData.Var2Name;
        HoverTipText.Text = $"t = {q.Time:0.###} ms\n{n1} = {q.V1:0.###}\n{n2} = {q.V2:0.###}";
        // 浮层定位：真实测量大小 + 边界翻转（绘图区内锚到左上角后自动避免越界）
        // The tip must be measured first, so DesiredSize reflects the new text before it is used
        // for flipping.
        HoverTip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The tip sits 14 units right and below the cursor and flips to the other side when it
        // would overflow. Width 400, cursor x 350, tip width 120: 364 + 120 > 400, so x = 350 -
        // 120 - 14 = 216.
        double x = wpf.X + 14, y = wpf.Y + 14;
        if (Plot.ActualWidth > 0 && x + HoverTip.DesiredSize.Width > Plot.ActualWidth)
            x = wpf.X - HoverTip.DesiredSize.Width - 14;
        if (Plot.ActualHeight > 0 && y + HoverTip.DesiredSize.Height > Plot.ActualHeight)
            y = wpf.Y - HoverTip.DesiredSize.Height - 14;
        // Clamped at 0 so a flip near the top-left edge cannot push the tip outside the plot area.
        HoverTip.Margin = new Thickness(Math.Max(0, x), Math.Max(0, y), 0, 0);
        HoverTip.Visibility = Visibility.Visible;
    }

    private void Plot_MouseLeave(object sender, MouseEventArgs e)
    {
        HoverTip.Visibility = Visibility.Collapsed;
    }

    private void Auto_Changed(object sender, RoutedEventArgs e)
    {
        if (CheckAuto.IsChecked == true)
        {
            _autoTimer.Interval = TimeSpan.FromMilliseconds(GetAutoInterval());
            _autoTimer.Start();
            // Downloads at once instead of waiting a full interval for the first tick.
            RequestDownload();
        }
        else
        {
            _autoTimer.Stop();
        }
    }

    private int GetAutoInterval()
    {
        // Text that is not a number, or is below 100 ms, falls back to 1000 ms: "50" gives 1000,
        // "250" gives 250.
        return int.TryParse(TextAutoInterval.Text, out var v) && v >= 100 ? v : 1000;
    }

    private void AutoTick()
    {
        var interval = TimeSpan.FromMilliseconds(GetAutoInterval());
        // The interval is re-read on each tick, so an edit to the text box takes effect without
        // toggling auto mode.
        if (_autoTimer.Interval != interval) _autoTimer.Interval = interval;
        RequestDownload();
    }

    private void ExportPng_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = LocalizationService.T("Common.Filter.Png") + "|" + LocalizationService.T("Common.Filter.AllFiles"), DefaultExt = "png" };
        if (dlg.ShowDialog() == true)
        {
            // Saved at a fixed 1280×800 size, whatever the on-screen plot size.
            try { Plot.Plot.SavePng(dlg.FileName, 1280, 800); LabelStatus.Text = LocalizationService.T("Graph.Msg.PngExported"); }
            catch { MessageBox.Show(LocalizationService.T("Graph.Msg.PngSaveFailed")); }
        }
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // Checks the bound rows rather than _lastData, so export needs a download that actually
        // produced rows.
        if (_rows.Count == 0) { MessageBox.Show(LocalizationService.T("Common.Msg.NoDataToExport")); return; }
        var dlg = new SaveFileDialog { Filter = LocalizationService.T("Common.Filter.Csv") + "|" + LocalizationService.T("Common.Filter.AllFiles"), DefaultExt = "csv" };
        if (dlg.ShowDialog() == true)
        {
            try
            {
                var sb = new StringBuilder();
                // Fields are separated by semicolons. Numbers use invariant culture, so the
                // decimal separator is always a point whatever the system locale.
                sb.AppendLine($"Time(ms);{ColV1.Header};{ColV2.Header}");
                foreach (var p in _rows)
                    sb.AppendLine($"{p.Time.ToString(CultureInfo.InvariantCulture)};{p.V1.ToString(CultureInfo.InvariantCulture)};" +
                                  $"{p.V2.ToString(CultureInfo.InvariantCulture)}");
                // Encoding.UTF8 makes WriteAllText write a byte order mark before the text.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                LabelStatus.Text = LocalizationService.T("Graph.Msg.CsvExported");
            }
            catch { MessageBox.Show(LocalizationService.T("Common.Msg.CsvSaveFailed")); }
        }
    }
}
