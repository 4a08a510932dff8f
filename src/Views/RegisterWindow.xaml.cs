/*
 * Shows device registers in a grid, read and written through a RegisterService over the serial
 * link. Users can edit values, query single registers, filter by name, refresh on a timer and
 * export to CSV. Every user action that talks to the device first checks that the port is open,
 * then calls the service. Results come back through the service's events, which replace or patch
 * rows in an observable collection and update the status label. The grid is bound to the default
 * collection view over those rows, so filtering only needs a Refresh. Closing the window stops the
 * timer and disposes the service.
 */
using IxbeRia.Models;
using IxbeRia.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxbeRia.Views;

public partial class RegisterWindow : Window
{
    private readonly SerialService _serial;
    private readonly RegisterService _registers;
    private readonly DispatcherTimer _autoTimer;
    private readonly ObservableCollection<RegisterEntry> _rows = new();
    private readonly ICollectionView _view;

    public RegisterWindow(SerialService serial, AppState state)
    {
        InitializeComponent();
        UiScaleService.Attach(this);
        WindowChromeService.Attach(this);
        _serial = serial;
        // The service is created per window and disposed in the Closed handler below, so its
        // events reach only this window's rows.
        _registers = new RegisterService(serial, state);
        _registers.RegistersReady += OnRegistersReady;
        _registers.Failed += OnFailed;
        _registers.ValueUpdated += OnValueUpdated;
        _registers.ValueUpdateFailed += OnValueUpdateFailed;

        // The filter predicate runs on each Refresh of this view, so filter text changes re-filter
        // the existing rows without a new read.
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = FilterPredicate;
        GridReg.ItemsSource = _view;

        _autoTimer = new DispatcherTimer();
        _autoTimer.Tick += (_, _) => AutoTick();
        Closed += (_, _) => { _autoTimer.Stop(); _registers.Dispose(); };
    }

    private void Read_Click(object sender, RoutedEventArgs e)
    {
        RequestRead();
    }

    private void RequestRead()
    {
        if (!_serial.IsOpen)
        {
            LabelStatus.Text = LocalizationService.T("Common.Msg.NotConnected");
            return;
        }

        // A read that is still running is not restarted, so auto ticks that come during it are
        // dropped rather than queued.
        if (_registers.IsReading) return;

        LabelStatus.Text = LocalizationService.T("Register.Msg.Reading");
        _registers.StartRead();
    }

    private void OnRegistersReady(List<RegisterEntry> list)
    {
        // Rows are replaced wholesale on every read, then the view is refreshed so the current
        // filter applies to the new rows.
        _rows.Clear();
        foreach (var r in list) _rows.Add(r);
        _view.Refresh();
        LabelStatus.Text = string.Format(LocalizationService.T("Register.Msg.CountSummary"), list.Count);
    }

    private void OnFailed()
    {
        LabelStatus.Text = LocalizationService.T("Register.Msg.NoData");
    }

    private void GridReg_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Only committed edits in the value column are sent; cancelled edits and other columns
        // return here.
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (e.Column != ColValue) return;

        if (e.Row.Item is not RegisterEntry entry) return;
        if (e.EditingElement is not TextBox tb) return;

        var newVal = tb.Text.Trim();
        // Blank input or a value equal to the current one sends nothing; otherwise OnValueUpdated
        // later writes the confirmed value into the row.
        if (newVal.Length == 0 || newVal == entry.Value) return;

        if (!_serial.IsOpen)
        {
            LabelStatus.Text = LocalizationService.T("Common.Msg.NotConnected");
            return;
        }

        LabelStatus.Text = string.Format(LocalizationService.T("Register.Msg.Sending"), entry.Name, newVal);
        _registers.SendValueChange(entry.Name, newVal);
    }

    private void OnValueUpdated(string name, string value)
    {
        // Names match case-insensitively, and a reported name with no matching row is ignored.
        var entry = _rows.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        if (entry == null) return;
        entry.Value = value;
        LabelStatus.Text = string.Format(LocalizationService.T("Register.Msg.ValueConfirmed"), name, value);
    }

    private void OnValueUpdateFailed(string name)
    {
        LabelStatus.Text = string.Format(LocalizationService.T("Register.Msg.NoConfirmation"), name);
    }

    private void GridReg_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject dep) return;
        var cell = FindParentCell(dep);
        // A click on a name cell queries that one register; the event is not marked handled, so
        // normal grid selection still happens.
        if (cell is null || cell.Column != ColName) return;

        if (cell.DataContext is not RegisterEntry entry) return;

        if (!_serial.IsOpen)
        {
            LabelStatus.Text = LocalizationService.T("Common.Msg.NotConnected");
            return;
        }

        LabelStatus.Text = string.Format(LocalizationService.T("Register.Msg.Querying"), entry.Name);
        _registers.QueryRegister(entry.Name);
    }

    /// <summary>
    /// The search starts at the parent, so the clicked element itself is never tested; it returns
    /// null when no DataGridCell ancestor exists.
    /// </summary>
    private static DataGridCell? FindParentCell(DependencyObject? child)
    {
        var parent = VisualTreeHelper.GetParent(child);
        while (parent is not null && parent is not DataGridCell)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }
        return parent as DataGridCell;
    }


    private bool FilterPredicate(object item)
    {
        if (string.IsNullOrWhiteSpace(TextFilter.Text)) return true;
        // Non-register items always pass; names match by case-insensitive substring, so the filter
        // "ctl" keeps "MotorCtl".
        return item is not RegisterEntry r
               || r.Name.Contains(TextFilter.Text, StringComparison.OrdinalIgnoreCase);
    }

    private void Filter_TextChanged(object sender, TextChangedEventArgs e)
    {
        _view.Refresh();
    }

    private void Auto_Changed(object sender, RoutedEventArgs e)
    {
        if (CheckAuto.IsChecked == true)
        {
            _autoTimer.Interval = TimeSpan.FromMilliseconds(GetAutoInterval());
            _autoTimer.Start();
            RequestRead();   // first read right away
        }
        else
        {
            _autoTimer.Stop();
        }
    }

    private int GetAutoInterval()
    {
        // Unparseable text or values under 200 fall back to 1000 ms, so "150" gives 1000 and "500"
        // gives 500.
        return int.TryParse(TextAutoInterval.Text, out var v) && v >= 200 ? v : 1000;
    }

    private void AutoTick()
    {
        var desired = TimeSpan.FromMilliseconds(GetAutoInterval());
        // The text box is read again on each tick, so an edited interval takes effect without
        // toggling the checkbox.
        if (_autoTimer.Interval != desired) _autoTimer.Interval = desired;
        RequestRead();
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0)
        {
            MessageBox.Show(LocalizationService.T("Common.Msg.NoDataToExport"));
            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = LocalizationService.T("Common.Filter.Csv") + "|" + LocalizationService.T("Common.Filter.AllFiles"),
            DefaultExt = "csv"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var sb = new StringBuilder();
            sb.AppendLine(LocalizationService.T("Register.Msg.CsvHeader"));
            // All rows are written in collection order, including rows the current filter hides.
            foreach (var r in _rows)
                sb.AppendLine($"{r.Number};{r.Name};{r.Value}");

            // Encoding.UTF8 makes WriteAllText emit a byte-order mark at the start of the file.
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            LabelStatus.Text = LocalizationService.T("Register.Msg.CsvExported");
        }
        catch
        {
            // Any exception while building or writing the file shows this one message, and the
            // status label keeps its previous text.
            MessageBox.Show(LocalizationService.T("Common.Msg.CsvSaveFailed"));
        }
    }
}
