/*
 * Runs the main window: the constructor builds the menus, a today panel and a work-record panel
 * and wires their events, but the constructor itself starts no load. Each load is chained after
 * the previous one through _loading, so loads never overlap and finish in the order asked. Today's
 * figures come from the client's records, schedule and today summary; the period view combines
 * report, records and verdicts into a bar chart, a rate line and the rows in ShownRows, which Save
 * writes out. The _settingPeriod flag lets code change the period controls without their change
 * handlers starting extra loads.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MiniExcelLibs;

namespace CyleNo.Tray;

/// <summary>
/// The main window: today's hours at the top, the work record for a chosen period below, a status
/// line at the bottom. Closing it only hides it; the tray disposes it when the language changes.
/// </summary>
public sealed class MainWindow : Form
{
    /// <summary>
    /// The engine, employee id, shutdown token and pairing are read through delegates at each use,
    /// so every load sees their values at that moment rather than at construction.
    /// </summary>
    private readonly Func<SessionEngine> _engine;
    private readonly CyleNoClient _client;
    private readonly Func<Guid?> _employeeId;
    private readonly Func<CancellationToken> _shutdown;
    private readonly Func<Task<bool>> _pair;
    /// <summary>The last load asked for; each load starts after the one before it.</summary>
    private Task _loading = Task.CompletedTask;
    /// <summary>
    /// Set while the re-pair question is on screen, so a second rejection does not open another
    /// box.
    /// </summary>
    private bool _askingToPair;

    internal readonly Label Header = new() { AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11, FontStyle.Bold) };
    internal readonly Label TodayDate = new() { AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10, FontStyle.Bold) };
    internal readonly Label ClockIn = Value();
    internal readonly Label ClockOut = Value();
    internal readonly Label ClockInNote = Note();
    internal readonly Label ClockOutNote = Note();
    internal readonly Label Verdict = new() { AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10, FontStyle.Bold) };
    internal readonly Label AtWork = Value();
    internal readonly Label RealWork = Value();
    internal readonly Label Away = Value();

    internal readonly ComboBox Period = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    internal readonly DateTimePicker From = new() { Format = DateTimePickerFormat.Short, Width = 110 };
    internal readonly DateTimePicker To = new() { Format = DateTimePickerFormat.Short, Width = 110 };
    internal readonly ComboBox Group = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    internal readonly ComboBox StepBy = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    internal readonly Label Summary = new() { AutoSize = true };
    internal readonly Label BarsCaption = new() { AutoSize = true, ForeColor = Color.DimGray };
    internal readonly ListView Records = new() { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, GridLines = true };
    internal readonly ToolStripStatusLabel Status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Panel _chart = new() { Dock = DockStyle.Top, Height = 140, BackColor = Color.White };

    /// <summary>The bars drawn on the chart, one per report row.</summary>
    internal IReadOnlyList<ChartBar> Bars { get; private set; } = [];

    /// <summary>The rows of the records table, as they are shown and saved.</summary>
    internal List<string[]> ShownRows { get; } = [];

    /// <summary>
    /// True while code sets the period controls; their change handlers return at once, so a
    /// programmatic change starts no load.
    /// </summary>
    private bool _settingPeriod;

    public MainWindow(Func<SessionEngine> engine, CyleNoClient client, Func<Guid?> employeeId, Func<CancellationToken> shutdown,
        Action<string> openWeb, Func<bool> isRegisteredForStartup, Action<bool> setStartup, Action<string> chooseLocale,
        Func<Task<bool>> pair, Func<string> pairMenuKey)
    {
        _engine = engine;
        _client = client;
        _employeeId = employeeId;
        _shutdown = shutdown;
        _pair = pair;

        Text = Strings.T("app.window");
        Size = new Size(920, 760);
        StartPosition = FormStartPosition.CenterScreen;
        Font = SystemFonts.MessageBoxFont;

        // Menus.
        var menu = new MenuStrip();
        var file = new ToolStripMenuItem(Strings.T("menu.file"));
        file.DropDownItems.Add(Strings.T("menu.refresh"), null, async (_, _) => await RefreshAsync());
        file.DropDownItems.Add(Strings.T("menu.saveAs"), null, (_, _) => SaveAs());
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Strings.T("menu.closeWindow"), null, (_, _) => Hide());

        var settings = new ToolStripMenuItem(Strings.T("menu.settings"));
        var startup = new ToolStripMenuItem(Strings.T("menu.startWithWindows")) { CheckOnClick = true };
        // The check mark is read back from the startup registration each time the menu opens, so
        // it matches the current registration.
        settings.DropDownOpening += (_, _) => startup.Checked = isRegisteredForStartup();
        startup.Click += (_, _) => setStartup(startup.Checked);
        var language = new ToolStripMenuItem(Strings.T("menu.language"));
        foreach (var locale in Strings.Locales)
            language.DropDownItems.Add(new ToolStripMenuItem(Strings.LocaleName(locale), null, (_, _) => chooseLocale(locale)) { Checked = Strings.Locale == locale });

        var pairItem = new ToolStripMenuItem(Strings.T(pairMenuKey()), null, async (_, _) => await _pair());
        // The pair item's label key is requested again on each opening, so the label follows the
        // pairing state.
        settings.DropDownOpening += (_, _) => pairItem.Text = Strings.T(pairMenuKey());
        settings.DropDownItems.AddRange([startup, language, pairItem]);

        var team = new ToolStripMenuItem(Strings.T("menu.team"));
        team.DropDownItems.Add(Strings.T("menu.teamBoard"), null, (_, _) => openWeb("/team"));
        team.DropDownItems.Add(Strings.T("menu.approvals"), null, (_, _) => openWeb("/approvals"));

        var help = new ToolStripMenuItem(Strings.T("menu.help"));
        help.DropDownItems.Add(Strings.T("menu.openWeb"), null, (_, _) => openWeb(""));
        help.DropDownItems.Add(Strings.T("menu.myDevices"), null, (_, _) => openWeb("/devices"));
        menu.Items.AddRange([file, settings, team, help]);

        // Today.
        var leave = new Button { Text = Strings.T("today.leaveRequest"), AutoSize = true };
        leave.Click += (_, _) => openWeb("/leave");
        var today = new TableLayoutPanel { ColumnCount = 4, AutoSize = true, Dock = DockStyle.Fill };
        today.Controls.Add(TodayDate, 0, 0);
        today.SetColumnSpan(TodayDate, 2);
        today.Controls.Add(Verdict, 2, 0);
        today.SetColumnSpan(Verdict, 2);
        today.Controls.Add(Caption("today.clockIn"), 0, 1);
        today.Controls.Add(ClockIn, 1, 1);
        today.Controls.Add(ClockInNote, 2, 1);
        today.Controls.Add(Caption("today.clockOut"), 0, 2);
        today.Controls.Add(ClockOut, 1, 2);
        today.Controls.Add(ClockOutNote, 2, 2);
        today.Controls.Add(Caption("today.atWork"), 0, 3);
        today.Controls.Add(AtWork, 1, 3);
        today.Controls.Add(Caption("today.realWork"), 2, 3);
        today.Controls.Add(RealWork, 3, 3);
        today.Controls.Add(Caption("today.away"), 0, 4);
        today.Controls.Add(Away, 1, 4);
        today.Controls.Add(new Label { Text = Strings.T("legal.away"), AutoSize = true, ForeColor = Color.DimGray }, 2, 4);
        // The note label was just placed at column 2, row 4; fetching it back by position lets it
        // span into column 3.
        today.SetColumnSpan(today.GetControlFromPosition(2, 4), 2);
        today.Controls.Add(leave, 0, 5);
        var todayBox = new GroupBox { Text = Strings.T("today.title"), Dock = DockStyle.Top, Height = 200 };
        todayBox.Controls.Add(today);

        // Work record.
        foreach (var key in RecordPeriod.Presets) Period.Items.Add(Strings.T(key));
        // This extra item sits at index Presets.Length and marks a hand-chosen period;
        // ChoosePresetAsync ignores it.
        Period.Items.Add(Strings.T("record.chosenPeriod"));
        foreach (var bucket in RecordPeriod.Buckets) Group.Items.Add(Strings.T("group." + bucket));
        // The order here must follow the PeriodStep values, since the code casts between a step
        // and its index in this list.
        foreach (var key in new[] { "step.day", "step.week", "step.month", "step.year", "step.chosen" }) StepBy.Items.Add(Strings.T(key));
        var previous = new Button { Text = "◀", Width = 32 };
        var next = new Button { Text = "▶", Width = 32 };
        previous.Click += async (_, _) => await StepAsync(-1);
        next.Click += async (_, _) => await StepAsync(+1);
        Period.SelectedIndexChanged += async (_, _) => await ChoosePresetAsync();
        Group.SelectedIndexChanged += async (_, _) => await RefreshRecordAsync();
        From.ValueChanged += async (_, _) => await ChooseDatesAsync();
        To.ValueChanged += async (_, _) => await ChooseDatesAsync();

        var controls = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        controls.Controls.AddRange([Period, From, To, Caption("record.group"), Group, StepBy, previous, next]);
        var summary = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        summary.Controls.AddRange([Summary, BarsCaption]);

        // These headings also become the dictionary keys and the heading row in saved files.
        foreach (var key in new[] { "record.col.date", "today.clockIn", "today.clockOut", "today.atWork", "today.realWork", "today.away", "record.col.note" })
            Records.Columns.Add(Strings.T(key), key switch { "record.col.note" => 260, "record.col.date" => 150, _ => 80 });
        _chart.Paint += (_, e) => DrawBars(e.Graphics);
        _chart.Resize += (_, _) => _chart.Invalidate();

        var recordBox = new GroupBox { Text = Strings.T("record.title"), Dock = DockStyle.Fill };
        recordBox.Controls.Add(Records);
        recordBox.Controls.Add(_chart);
        recordBox.Controls.Add(summary);
        recordBox.Controls.Add(controls);

        var status = new StatusStrip();
        status.Items.Add(Status);
        var header = new Panel { Dock = DockStyle.Top, Height = 32, Padding = new Padding(8, 6, 8, 0) };
        header.Controls.Add(Header);

        // Docked controls are laid out in reverse order of adding: status takes the bottom, then
        // menu, header and today box stack from the top, and the record box fills the rest. The
        // same rule inside the record box puts controls, summary and chart at its top and leaves
        // the table to fill.
        Controls.Add(recordBox);
        Controls.Add(todayBox);
        Controls.Add(header);
        Controls.Add(menu);
        Controls.Add(status);
        MainMenuStrip = menu;

        // Period and grouping are set under the flag, so no load starts here; SetPeriod then fills
        // in the week preset's dates, also without a load.
        _settingPeriod = true;
        Period.SelectedIndex = Array.IndexOf(RecordPeriod.Presets, "period.thisWeek");
        Group.SelectedIndex = 0;
        _settingPeriod = false;
        SetPeriod("period.thisWeek");

        // The client raises this event; the handler is removed again in Dispose.
        _client.DeviceRejected += OnDeviceRejected;
        FormClosing += (_, e) =>
        {
            // Closing by hand only hides the window; the app lives on in the tray.
            if (e.CloseReason != CloseReason.UserClosing) return;
            // Other close reasons, such as the app exiting, go through and close the window.
            e.Cancel = true;
            Hide();
        };
    }

    public string Geometry() => $"window shown: {Width}x{Height} at {Left},{Top}";

    /// <summary>Loads the header, today and the work record; every failure ends in the status line.</summary>
    public Task RefreshAsync() => _loading = After(_loading, RefreshCoreAsync);

    /// <summary>
    /// Runs next only after previous has finished, so chained loads never interleave on the shared
    /// labels.
    /// </summary>
    private static async Task After(Task previous, Func<Task> next)
    {
        await previous;
        await next();
    }

    private async Task RefreshCoreAsync()
    {
        try
        {
            // Without a paired employee there is nothing to ask the server for, so only the status
            // line changes.
            if (_employeeId() is not { } employeeId)
            {
                Status.Text = Strings.T("status.unpairedNoRecord");
                return;
            }

            Status.Text = Strings.T("status.loading");
            var ct = _shutdown();
            // A null profile leaves the header as it was; empty name parts are dropped before
            // joining.
            if (await _client.ProfileAsync(employeeId, ct) is { } profile)
                Header.Text = string.Join(" · ", new[] { profile.EmployeeName, profile.CompanyName, profile.OrgUnitName }.Where(p => p.Length > 0));

            var summary = await LoadTodayAsync(employeeId, ct);
            var count = await LoadRecordAsync(employeeId, ct);
            // The engine's offline and unpaired states take precedence; otherwise a missing today
            // summary reports failure, and only a full load reports the record count.
            Status.Text = _engine().Status switch
            {
                EngineStatus.Offline => Strings.T("status.offlineLong"),
                EngineStatus.Unpaired => Strings.T("status.unpairedLong"),
                _ when summary is null => Strings.T("status.noSummary"),
                _ => Refreshed(count),
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Status.Text = Strings.T("status.noSummary");
        }
    }

    /// <summary>
    /// Fills the today panel from three server calls and returns the summary so the caller can tell
    /// whether it arrived.
    /// </summary>
    private async Task<DaySummary?> LoadTodayAsync(Guid employeeId, CancellationToken ct)
    {
        var today = DateTime.Today;
        TodayDate.Text = $"{Day(today)} ({Strings.Weekday(today.DayOfWeek)})";
        var records = await _client.RecordsAsync(employeeId, Day(today), Day(today), ct);
        // Today may hold several sessions: clock-in shows the first, clock-out shows the last, and
        // a last session still open shows a dash.
        ClockIn.Text = records.Count > 0 ? records[0].ClockIn : "—";
        ClockOut.Text = records.Count > 0 && records[^1].ClockOut is { } last ? last : "—";

        var schedule = await _client.ScheduleAsync(employeeId, ct);
        var view = TodayHours.Describe(schedule, isToday: true, clockedIn: records.Count > 0,
            records.Count > 1 ? Strings.T("record.multiSession", records.Count) : "");
        ClockInNote.Text = view.ClockInNote;
        ClockOutNote.Text = view.ClockOutNote;
        Verdict.Text = view.Verdict;
        Verdict.Visible = view.Tone != VerdictTone.Hidden;
        Verdict.ForeColor = view.Tone switch
        {
            VerdictTone.Positive => Color.ForestGreen,
            VerdictTone.Warning => Color.OrangeRed,
            _ => Color.DimGray,
        };

        var summary = await _client.TodayAsync(employeeId, ct);
        AtWork.Text = summary is null ? "—" : Duration(summary.TimeAtWorkSec);
        // Real work is time at work minus away, so 30600 s at work and 3600 s away give 27000 s,
        // shown as 7:30.
        RealWork.Text = summary is null ? "—" : Duration(summary.TimeAtWorkSec - summary.AwaySec);
        Away.Text = summary is null ? "—" : Duration(summary.AwaySec);
        return summary;
    }

    /// <summary>Loads the chart, the summary and the records table for the chosen period; returns the record count.</summary>
    private async Task<int> LoadRecordAsync(Guid employeeId, CancellationToken ct)
    {
        var (from, to) = (Day(From.Value), Day(To.Value));
        // Index 0, or no selection, lets RecordPeriod pick the grouping from the span; any other
        // index takes that bucket directly.
        var bucket = Group.SelectedIndex <= 0 ? RecordPeriod.AutoBucket(From.Value, To.Value) : RecordPeriod.Buckets[Group.SelectedIndex];
        var report = await _client.ReportAsync(employeeId, from, to, bucket, ct);
        var records = await _client.RecordsAsync(employeeId, from, to, ct);
        var verdicts = await _client.VerdictsAsync(employeeId, from, to, ct);

        Bars = report?.Rows.Select(r => new ChartBar(r.Label, r.TimeAtWorkSec, r.RealWorkSec)).ToList() ?? [];
        BarsCaption.Text = Bars.Count switch
        {
            0 => Strings.T("bars.none"),
            1 => Strings.T("bars.count", 1),
            _ => Strings.T("bars.each", Bars.Count, Strings.T("bars.unit." + bucket)),
        };
        _chart.Invalidate();

        var workedDays = records.Select(r => r.WorkDate).Distinct().Count();
        // The rate is total at-work time over what the worked days should hold: 144000 s over 5
        // distinct dates at a 28800 s standard day gives 1.0, shown as 100 %. A missing report, no
        // worked days or a zero standard day shows a dash instead of dividing by zero.
        var rate = report is null || workedDays == 0 || report.StandardDaySec == 0
            ? "—"
            : (report.Rows.Sum(r => (double)r.TimeAtWorkSec) / (workedDays * report.StandardDaySec)).ToString("P0", CultureInfo.CurrentCulture);
        Summary.Text = $"{Strings.T("record.rate")} {rate} · {Strings.T("record.leave")} {Strings.T("record.days", report?.Rows.Sum(r => r.LeaveDays) ?? 0)}";

        var todayText = Day(DateTime.Today);
        var notes = new VerdictNotes(records, verdicts, todayText);
        var todayCount = records.Count(r => r.WorkDate == todayText);
        ShownRows.Clear();
        for (var i = 0; i < records.Count; i++)
        {
            var row = records[i];
            var note = notes.For(row).ToList();
            if (row.Recovered) note.Add(Strings.T("record.recovered"));
            if (row.ClockOut is null) note.Add(Strings.T("record.noClockOut"));
            else if (string.CompareOrdinal(row.ClockOut, row.ClockIn) < 0) note.Add(Strings.T("record.startedYesterday", row.ClockIn));
            if (row.WorkDate == todayText && todayCount > 1)
                note.Add(Strings.T("record.multiSession", records.Take(i + 1).Count(r => r.WorkDate == todayText)));
            if (!row.IdleMeasurable) note.Add(Strings.T("record.awayNotMeasured"));

            // WorkDate is expected as yyyy-MM-dd; any other form makes the parse throw, which the
            // callers' catch blocks turn into the no-summary status.
            var date = DateTime.ParseExact(row.WorkDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            ShownRows.Add(
            [
                $"{row.WorkDate} ({Strings.Weekday(date.DayOfWeek)})", row.ClockIn, row.ClockOut ?? "", Duration(row.TimeAtWorkSec),
                row.IdleMeasurable ? Duration(row.RealWorkSec) : Strings.T("record.notMeasured"),
                row.IdleMeasurable ? Duration(row.AwaySec) : Strings.T("record.notMeasured"),
                string.Join(" · ", note),
            ]);
        }

        Records.BeginUpdate();
        Records.Items.Clear();
        foreach (var cells in ShownRows) Records.Items.Add(new ListViewItem(cells));
        // The placeholder row is not added to ShownRows, so SaveAs still finds nothing to save.
        if (ShownRows.Count == 0) Records.Items.Add(new ListViewItem(Strings.T("record.none")));
        Records.EndUpdate();
        return records.Count;
    }

    /// <summary>
    /// Returns a finished task while the flag is set; otherwise it queues a period-only load behind
    /// any running load, and unlike RefreshCoreAsync it stays silent when unpaired.
    /// </summary>
    private Task RefreshRecordAsync() => _settingPeriod ? Task.CompletedTask : _loading = After(_loading, async () =>
    {
        if (_employeeId() is not { } employeeId) return;
        try
        {
            Status.Text = Strings.T("status.loading");
            var count = await LoadRecordAsync(employeeId, _shutdown());
            Status.Text = Refreshed(count);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Status.Text = Strings.T("status.noSummary");
        }
    });

    private async Task ChoosePresetAsync()
    {
        // The chosen-period item has no preset behind it, so selecting it keeps the current dates.
        if (_settingPeriod || Period.SelectedIndex >= RecordPeriod.Presets.Length) return;
        SetPeriod(RecordPeriod.Presets[Period.SelectedIndex]);
        await RefreshRecordAsync();
    }

    private void SetPeriod(string preset)
    {
        var (from, to) = RecordPeriod.Preset(preset, DateTime.Today);
        SetDates(from, to, RecordPeriod.StepFor(preset));
    }

    private void SetDates(DateTime from, DateTime to, PeriodStep step)
    {
        // Both date pickers and the step list change here, and each would otherwise fire its own
        // handler.
        _settingPeriod = true;
        From.Value = from;
        To.Value = to;
        StepBy.SelectedIndex = (int)step;
        _settingPeriod = false;
    }

    /// <summary>Dates picked by hand make the period a chosen one.</summary>
    private async Task ChooseDatesAsync()
    {
        if (_settingPeriod) return;
        // An end before the start is pulled up to the start, giving a one-day period.
        if (To.Value < From.Value) SetDates(From.Value, From.Value, PeriodStep.Span);
        _settingPeriod = true;
        Period.SelectedIndex = RecordPeriod.Presets.Length;
        StepBy.SelectedIndex = (int)PeriodStep.Span;
        _settingPeriod = false;
        await RefreshRecordAsync();
    }

    internal async Task StepAsync(int direction)
    {
        // No step selection (-1) counts as index 0; the new dates come from RecordPeriod.Step, and
        // the step kind stays as it was.
        var (from, to) = RecordPeriod.Step(From.Value.Date, To.Value.Date, (PeriodStep)Math.Max(0, StepBy.SelectedIndex), direction);
        SetDates(from, to, (PeriodStep)Math.Max(0, StepBy.SelectedIndex));
        _settingPeriod = true;
        Period.SelectedIndex = RecordPeriod.Presets.Length;
        _settingPeriod = false;
        await RefreshRecordAsync();
    }

    private void DrawBars(Graphics graphics)
    {
        if (Bars.Count == 0) return;
        // The maximum is at least 1, so an all-zero period draws empty bars instead of dividing by
        // zero; all heights scale to the largest at-work value.
        var max = Math.Max(1, Bars.Max(b => b.AtWorkSec));
        var width = (float)_chart.ClientSize.Width / Bars.Count;
        // The bottom 18 pixels stay free for labels.
        var height = _chart.ClientSize.Height - 18;
        using var atWork = new SolidBrush(Color.FromArgb(187, 222, 251));
        using var real = new SolidBrush(Color.FromArgb(25, 118, 210));
        using var format = new StringFormat { Alignment = StringAlignment.Center };
        for (var i = 0; i < Bars.Count; i++)
        {
            // Each bar takes the middle 70 % of its slot: with 700 pixels and 7 bars the slot is
            // 100 wide and the bar spans 15 to 85, while the real-work bar is half that width and
            // spans 32.5 to 67.5.
            var x = i * width + width * 0.15f;
            var w = width * 0.7f;
            var h1 = height * Bars[i].AtWorkSec / (float)max;
            // Negative real work is drawn as no bar.
            var h2 = height * Math.Max(0, Bars[i].RealWorkSec) / (float)max;
            graphics.FillRectangle(atWork, x, height - h1, w, h1);
            graphics.FillRectangle(real, x + w * 0.25f, height - h2, w * 0.5f, h2);
            // Labels are left out where bars are too narrow to hold them.
            if (width >= graphics.MeasureString(Bars[i].Label, Font).Width)
                graphics.DrawString(Bars[i].Label, Font, Brushes.DimGray, new RectangleF(i * width, height + 2, width, 16), format);
        }
    }

    private void SaveAs()
    {
        if (ShownRows.Count == 0)
        {
            MessageBox.Show(Strings.T("notice.nothingToSave"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Filter = Strings.T("file.filter"),
            FileName = Strings.T("file.name", Day(From.Value), Day(To.Value)),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // FilterIndex counts from 1, so the second entry of file.filter means CSV and any
            // other entry means xlsx.
            Save(dialog.FileName, csv: dialog.FilterIndex == 2);
            MessageBox.Show(Strings.T("notice.saved", dialog.FileName), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only file errors are shown here; other exceptions leave this method.
            MessageBox.Show(Strings.T("notice.saveFailed", exception.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Writes the records shown, with the table's headings, as .xlsx or .csv.</summary>
    internal void Save(string path, bool csv)
    {
        var headings = Records.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToList();
        // Each row becomes a dictionary from heading to cell, which MiniExcel writes with the
        // headings as the first row.
        var rows = ShownRows.Select(cells => headings.Select((h, i) => (h, cells[i])).ToDictionary(p => p.h, p => (object)p.Item2));
        // Choosing CSV forces the .csv extension, whatever name was typed.
        if (csv) path = Path.ChangeExtension(path, ".csv");
        MiniExcel.SaveAs(path, rows, excelType: csv ? ExcelType.CSV : ExcelType.XLSX, overwriteFile: true);
    }

    private void OnDeviceRejected()
    {
        if (IsDisposed) return;
        // The event may arrive off the UI thread, so the work is posted to it; the disposal check
        // comes first because posting to a disposed form throws.
        BeginInvoke(new Action(async () =>
        {
            Status.Text = Strings.T("status.deviceRejected");
            // The status line always changes, but the question is asked only once at a time and
            // only while the window is shown.
            if (_askingToPair || !Visible) return;
            _askingToPair = true;
            try
            {
                // A refresh follows only if the user answers yes and the pairing reports success.
                if (MessageBox.Show(this, Strings.T("status.deviceRejected") + "\n\n" + Strings.T("pair.askNow"), Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes && await _pair())
                    await RefreshAsync();
            }
            finally
            {
                _askingToPair = false;
            }
        }));
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing stops the client from calling this window after it is disposed.
        if (disposing) _client.DeviceRejected -= OnDeviceRejected;
        base.Dispose(disposing);
    }

    /// <summary>
    /// The status shows the period, the record count and the local time of the load.
    /// </summary>
    private string Refreshed(int count) =>
        Strings.T("status.refreshed", Day(From.Value), Day(To.Value), count, DateTime.Now.ToString("HH:mm:ss"));

    /// <summary>
    /// The invariant yyyy-MM-dd form matches the WorkDate text that LoadRecordAsync compares and
    /// parses.
    /// </summary>
    private static string Day(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives whole hours and zero-padded minutes, so 5430 s shows as 1:30; leftover seconds are
    /// dropped.
    /// </summary>
    private static string Duration(int seconds) => $"{seconds / 3600}:{seconds % 3600 / 60:00}";

    private static Label Caption(string key) => new() { Text = Strings.T(key), AutoSize = true, Margin = new Padding(3, 6, 3, 3) };

    private static Label Value() => new() { AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10, FontStyle.Bold) };

    private static Label Note() => new() { AutoSize = true, ForeColor = Color.DimGray };
}
