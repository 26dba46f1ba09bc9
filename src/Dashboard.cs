/*
 * Shows a blood-pressure journal that is pulled from a phone, on a window whose left list switches
 * between five pages: overview, readings, medicines, phone settings and sync. The constructor
 * builds every control and loads the saved connection and journal from Disk. It then renders them
 * and starts a one-second timer that starts an automatic Sync once nextRefresh has passed. Sync
 * runs the Wi-Fi or Bluetooth exchange on a worker thread, saves the raw journal, stores the
 * possibly renewed connection and re-renders. The working flag makes new syncs, device searches
 * and setting changes return at once while a sync is running. Closing the form cancels the shared
 * token, so a late result is dropped instead of shown.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MaestroPressure
{
    /// <summary>
    /// The main window. Every control is built once in Build, and the data shown in it is refreshed
    /// only through RenderJournal and RenderSummary.
    /// </summary>
    sealed class Dashboard : Form
    {
        /// <summary>
        /// Storage for the connection and the journal, used at start-up and after every successful
        /// save or sync.
        /// </summary>
        readonly Disk disk;
        /// <summary>
        /// Starts as a default Connection so the form still works when loading fails or a preview
        /// journal is given. It is replaced by a new object after a manual save and after each
        /// successful sync.
        /// </summary>
        Connection connection = new Connection();
        /// <summary>
        /// Null until a journal is loaded or synced. RenderJournal and RenderSummary each have a
        /// separate path for null.
        /// </summary>
        Journal journal;
        /// <summary>
        /// The tab strip is hidden in Build. Pages are chosen through the navigation list, whose
        /// item indexes match the tab indexes because Page adds one of each together.
        /// </summary>
        readonly TabControl pages = new TabControl();
        readonly ListBox navigation = new ListBox();
        /// <summary>
        /// Ticks every second, but the real spacing between automatic syncs comes from nextRefresh:
        /// 30 s for Wi-Fi and 60 s for Bluetooth after each attempt.
        /// </summary>
        readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Cancelled when the form starts closing. Its token goes into every link call, and Sync
        /// checks it after the await so results that arrive after closing are not applied.
        /// </summary>
        readonly CancellationTokenSource closing = new CancellationTokenSource();
        readonly Label status = new Label();
        Label lastPressure, periodMean, pulse, summary, syncHelp;
        ComboBox period, transport, bluetooth;
        DataGridView readings, meds, taken;
        TextBox rules, code;
        Button syncButton, saveButton, deviceButton, disableAutoButton;
        CheckBox auto;
        Trend trend;
        /// <summary>
        /// True only while Sync runs. Sync, UseFields, DisableAuto, FindDevices and the timer tick
        /// return at once when it is set.
        /// </summary>
        bool working;
        /// <summary>
        /// UTC time of the next allowed automatic sync. MaxValue means no automatic sync is
        /// scheduled.
        /// </summary>
        DateTime nextRefresh = DateTime.MaxValue;
        /// <summary>
        /// Local time of the last successful sync, shown in the status line.
        /// </summary>
        DateTime? lastSync;

        /// <summary>
        /// Set from ReleaseUpdates.Stage after the window is first shown. When it is not null, the
        /// status line reports that an update is staged.
        /// </summary>
        internal string StagedUpdate { get; private set; }

        /// <summary>
        /// With a preview journal, the disk is not read, the timer does not start and no update is
        /// staged. Build must run first because LoadLink and RenderJournal write into the controls
        /// it creates.
        /// </summary>
        public Dashboard(Disk disk, Journal preview = null)
        {
            this.disk = disk;
            Text = "pressure";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Theme.Background;
            ForeColor = Theme.Ink;
            Size = new Size(1120, 760);
            MinimumSize = new Size(860, 620);
            StartPosition = FormStartPosition.CenterScreen;
            Build();
            if (preview != null) journal = preview;
            else
            {
                // If the connection loads but the journal does not, the loaded connection is kept
                // and journal stays null. The status line then reports the read error.
                try
                {
                    // A null result is turned into a default Connection, so connection is never
                    // null after this line.
                    connection = disk.LoadConnection() ?? new Connection();
                    // The journal is loaded for the phone identity stored in the connection.
                    journal = disk.LoadJournal(connection.device);
                }
                catch (Exception ex) { SetStatus("Сохранённая копия не прочитана. " + ex.Message, true); }
            }
            LoadLink();
            RenderJournal();
            // With auto-refresh saved as on, the first automatic sync is scheduled two seconds
            // after start-up.
            if (connection.auto) nextRefresh = DateTime.UtcNow.AddSeconds(2);
            refresh.Tick += delegate
            {
                // connection.auto is read again on every tick, so DisableAuto or a save with the
                // box unchecked stops further automatic syncs. The working check keeps two syncs
                // from overlapping.
                if (!working && connection.auto && DateTime.UtcNow >= nextRefresh) Sync(connection, false);
            };
            Shown += async delegate
            {
                if (preview != null) return;
                refresh.Start();
                // Staging runs off the UI thread, and any failure simply ends the handler without
                // a message. The form may be closed by the time the await returns, so IsDisposed
                // is checked before the status line is touched.
                try { StagedUpdate = await Task.Run(() => ReleaseUpdates.Stage()); } catch (Exception) { return; }
                if (!IsDisposed && StagedUpdate != null) SetStatus("Обновление загружено и установится после закрытия pressure.", false);
            };
            FormClosing += delegate
            {
                // The timer is stopped and the token cancelled before the form goes away, so no
                // new sync starts and a running one stops.
                refresh.Stop();
                closing.Cancel();
            };
        }

        /// <summary>
        /// Builds a one-line label with the given size and colour. Text that does not fit ends with
        /// an ellipsis instead of wrapping.
        /// </summary>
        static Label Label(string text, float size, Color color, bool bold = false)
        {
            return new Label
            {
                Text = text,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = color,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        /// <summary>
        /// Builds a read-only drop-down list whose items are painted with the dark theme. Items of
        /// a disabled box are drawn in the muted colour. The background is still filled when Index
        /// is -1, meaning there is no item to draw.
        /// </summary>
        static ComboBox DarkComboBox()
        {
            var box = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Panel,
                ForeColor = Theme.Ink,
                DrawMode = DrawMode.OwnerDrawFixed
            };
            box.DrawItem += delegate (object s, DrawItemEventArgs e)
            {
                var background = (e.State & DrawItemState.Selected) != 0 ? Theme.Blue : Theme.Panel;
                using (var brush = new SolidBrush(background)) e.Graphics.FillRectangle(brush, e.Bounds);
                if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, box.GetItemText(box.Items[e.Index]),
                    box.Font, e.Bounds, box.Enabled ? Theme.Ink : Theme.Muted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            return box;
        }

        /// <summary>
        /// Builds a flat, auto-sized button at least 38 px high. Primary buttons are blue with
        /// white text, and the others are pale with ink-coloured text.
        /// </summary>
        Button Button(string text, EventHandler click, bool primary = false)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 38,
                MinimumSize = new Size(0, 38),
                Padding = new Padding(9, 0, 9, 0),
                Margin = new Padding(0, 4, 9, 4),
                BackColor = primary ? Theme.Blue : Theme.Pale,
                ForeColor = primary ? Color.White : Theme.Ink,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Lays out the window frame and then builds the five pages. SuspendLayout and ResumeLayout
        /// keep the window from laying out again after every control is added.
        /// </summary>
        void Build()
        {
            SuspendLayout();
            var header = new Panel { Dock = DockStyle.Top, Height = 84, Padding = new Padding(22, 8, 20, 9), BackColor = Theme.Sidebar };
            var title = Label(Text, 22F, Color.White, true);
            title.Dock = DockStyle.Fill;
            var caption = Label("Журнал измерений и назначений с телефона", 10F, Color.FromArgb(190, 211, 226));
            caption.Dock = DockStyle.Bottom;
            caption.Height = 22;
            header.Controls.Add(title); header.Controls.Add(caption);
            // The footer holds the status label that SetStatus writes to.
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 35, BackColor = Theme.Pale, Padding = new Padding(15, 0, 15, 0) };
            status.Dock = DockStyle.Fill;
            status.Text = "Готово к синхронизации";
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.AutoEllipsis = true;
            footer.Controls.Add(status);
            pages.Dock = DockStyle.Fill;
            pages.Appearance = TabAppearance.FlatButtons;
            pages.SizeMode = TabSizeMode.Fixed;
            // Flat buttons with a 1×1 item size hide the tab headers, leaving the left list as the
            // only way to switch pages.
            pages.ItemSize = new Size(1, 1);
            navigation.Dock = DockStyle.Left;
            navigation.Width = 185;
            navigation.BorderStyle = BorderStyle.None;
            navigation.BackColor = Theme.Sidebar;
            navigation.ForeColor = Color.White;
            navigation.DrawMode = DrawMode.OwnerDrawFixed;
            navigation.ItemHeight = 46;
            navigation.IntegralHeight = false;
            // Owner-drawn list items: the selected item is shown in blue and text is inset 13 px
            // from the left edge. The focus rectangle is drawn only when the item has focus.
            navigation.DrawItem += delegate (object s, DrawItemEventArgs e)
            {
                if (e.Index < 0) return;
                var background = (e.State & DrawItemState.Selected) != 0 ? Theme.Blue : Theme.Sidebar;
                using (var brush = new SolidBrush(background)) e.Graphics.FillRectangle(brush, e.Bounds);
                TextRenderer.DrawText(e.Graphics, navigation.Items[e.Index].ToString(), Font,
                    new Rectangle(e.Bounds.X + 13, e.Bounds.Y, e.Bounds.Width - 15, e.Bounds.Height), Color.White,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
            };
            // Index -1, meaning no selection, is ignored, so the current page stays visible.
            navigation.SelectedIndexChanged += delegate { if (navigation.SelectedIndex >= 0) pages.SelectedIndex = navigation.SelectedIndex; };
            // Docked controls are laid out from the last one added to the first. The header
            // therefore takes the full top edge and the footer the full bottom edge, the list
            // fills the left side between them, and the pages take the rest.
            Controls.Add(pages); Controls.Add(navigation); Controls.Add(footer); Controls.Add(header);
            // This call order fixes the page indexes 0 to 4. The overview's sync button relies on
            // the sync page being index 4.
            Overview(); ReadingsPage(); MedicinesPage(); SettingsPage(); SyncPage();
            navigation.SelectedIndex = 0;
            ResumeLayout(true);
        }

        /// <summary>
        /// Adds a tab page and its list entry together, which keeps the two indexes equal. It
        /// returns the body panel under a 76 px heading. The body is added before the heading so
        /// the heading claims the top edge first.
        /// </summary>
        Panel Page(string name, string subtitle)
        {
            var page = new TabPage { BackColor = Theme.Background, Padding = new Padding(20, 9, 20, 14) };
            pages.TabPages.Add(page);
            navigation.Items.Add(name);
            var body = new Panel { Dock = DockStyle.Fill };
            var heading = new Panel { Dock = DockStyle.Top, Height = 76 };
            var title = Label(name, 21F, Theme.Ink, true);
            title.Dock = DockStyle.Top; title.Height = 42;
            var caption = Label(subtitle, 10F, Theme.Muted);
            caption.Dock = DockStyle.Fill;
            heading.Controls.Add(caption); heading.Controls.Add(title);
            page.Controls.Add(body); page.Controls.Add(heading);
            return body;
        }

        /// <summary>
        /// Builds a one-column, full-width table inside the parent. Its rows are added later, one
        /// at a time, by AddRow.
        /// </summary>
        TableLayoutPanel Table(Control parent)
        {
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0, Margin = Padding.Empty, Padding = Padding.Empty };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            parent.Controls.Add(table);
            return table;
        }

        /// <summary>
        /// Appends the control as a new last row with its own size style. For example, on a table
        /// that already has two rows, the control goes into row 2 and RowCount becomes 3. The style
        /// is added in the same call, so RowStyles stays in step with the rows.
        /// </summary>
        static void AddRow(TableLayoutPanel table, Control control, SizeType sizeType, float size)
        {
            int row = table.RowCount; table.RowCount = row + 1;
            table.RowStyles.Add(new RowStyle(sizeType, size));
            control.Dock = DockStyle.Fill;
            table.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// A left-to-right button strip that wraps onto a new line when the window is too narrow.
        /// </summary>
        static FlowLayoutPanel Buttons()
        {
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
        }

        /// <summary>
        /// Adds a value card to the given column of row 0. Every column except 2 gets a 9 px right
        /// margin, so the three cards have even gaps and the last one sits flush. It returns the
        /// large value label, which the caller keeps and updates.
        /// </summary>
        Label Card(TableLayoutPanel grid, int column, string heading)
        {
            var panel = new Panel { BackColor = Theme.Panel, Dock = DockStyle.Fill, Padding = new Padding(12, 5, 11, 6), Margin = new Padding(0, 0, column == 2 ? 0 : 9, 7) };
            var caption = Label(heading, 10F, Theme.Muted);
            caption.Dock = DockStyle.Top; caption.Height = 23;
            var value = Label("—", 21F, Theme.Ink, true);
            value.Dock = DockStyle.Fill;
            panel.Controls.Add(value); panel.Controls.Add(caption);
            grid.Controls.Add(panel, column, 0);
            return value;
        }

        void Overview()
        {
            var table = Table(Page("Обзор", "Средние и диапазоны за выбранный период. Значения давления указаны в мм рт. ст."));
            var buttons = Buttons();
            // Index 0 stands for the 7-day period and 1 for the 30-day period. RenderSummary maps
            // them to 7 and 30 days.
            period = DarkComboBox(); period.Width = 130; period.Margin = new Padding(0, 8, 9, 0);
            period.Items.AddRange(new object[] { "7 дней", "30 дней" }); period.SelectedIndex = 0;
            // The handler is added after the first selection is set, so building the page does not
            // call RenderSummary.
            period.SelectedIndexChanged += delegate { RenderSummary(); };
            buttons.Controls.Add(period);
            buttons.Controls.Add(Button("Синхронизация", delegate { navigation.SelectedIndex = 4; }, true));
            buttons.Controls.Add(Button("Сайт проекта · medlog", delegate
            {
                // UseShellExecute hands the address to the system's default handler. If no handler
                // can open it, the status text tells the user to open the site by hand.
                try { Process.Start(new ProcessStartInfo("https://medlog.example") { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { status.Text = "Откройте в браузере medlog.example"; }
            }));
            AddRow(table, buttons, SizeType.Absolute, 50);

            var cards = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
            // Three columns of one third each, so the cards share the width evenly.
            for (int i = 0; i < 3; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            lastPressure = Card(cards, 0, "Последнее давление");
            periodMean = Card(cards, 1, "Среднее за период");
            pulse = Card(cards, 2, "Средний пульс");
            AddRow(table, cards, SizeType.Absolute, 91);
            summary = Label("", 10F, Theme.Muted);
            AddRow(table, summary, SizeType.Absolute, 67);
            var heading = Label("Среднее за день  ·  верхнее (красный), нижнее (синий)  ·  14 дней", 10F, Theme.Ink, true);
            AddRow(table, heading, SizeType.Absolute, 29);
            trend = new Trend { Font = new Font("Segoe UI", 9F), Margin = Padding.Empty };
            // The trend chart gets a 100 % row, so it takes whatever height is left after the
            // fixed rows above it.
            AddRow(table, trend, SizeType.Percent, 100);
        }

        /// <summary>
        /// Builds a read-only grid that selects one full row at a time and fills its width. Columns
        /// are named "col0", "col1" and so on, and the given strings become their headers.
        /// </summary>
        DataGridView Grid(params string[] columns)
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                BackgroundColor = Theme.Panel, BorderStyle = BorderStyle.None, GridColor = Theme.Pale,
                EnableHeadersVisualStyles = false, ColumnHeadersHeight = 35,
                RowTemplate = { Height = 29 }
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Pale;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Ink;
            grid.DefaultCellStyle.ForeColor = Theme.Ink;
            grid.DefaultCellStyle.BackColor = Theme.Panel;
            grid.DefaultCellStyle.SelectionBackColor = Theme.Blue;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Theme.Background;
            for (int i = 0; i < columns.Length; i++) grid.Columns.Add("col" + i, columns[i]);
            return grid;
        }

        void ReadingsPage()
        {
            var page = Page("Журнал", "Все сохранённые измерения. Дата, время и период указаны так, как были записаны на телефоне.");
            readings = Grid("Дата", "Время", "Период", "Верхнее", "Нижнее", "Пульс", "Заметка");
            // The note column gets a larger fill weight so it takes most of the spare width.
            readings.Columns[6].FillWeight = 210;
            readings.CellDoubleClick += delegate (object sender, DataGridViewCellEventArgs e) {
                if (e.RowIndex < 0) return;
                // The Reading object is stored in the row's Tag by RenderJournal. The pulse line
                // is left out when pulse is 0.
                var item = (Reading)readings.Rows[e.RowIndex].Tag;
                MessageBox.Show(this, item.sys + " / " + item.dia + " мм рт. ст.\n" +
                    (item.pulse > 0 ? "Пульс " + item.pulse + " уд/мин\n" : "") + item.note, item.day + " " + item.time,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            page.Controls.Add(readings);
        }

        void MedicinesPage()
        {
            var page = Page("Лекарства", "Назначения и отметки о состоявшихся приёмах, внесённые на телефоне.");
            var table = Table(page);
            AddRow(table, Label("Ежедневное расписание", 11F, Theme.Ink, true), SizeType.Absolute, 32);
            meds = Grid("Время", "Препарат", "Текст назначения");
            // The prescription text column gets a larger fill weight so long texts are easier to
            // read.
            meds.Columns[2].FillWeight = 250;
            meds.CellDoubleClick += delegate (object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0) return;
                var row = meds.Rows[e.RowIndex];
                // Shows the full prescription text (column 2), with the drug name (column 1) as
                // the caption, for text cut off in the cell.
                MessageBox.Show(this, Convert.ToString(row.Cells[2].Value), Convert.ToString(row.Cells[1].Value),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            AddRow(table, meds, SizeType.Percent, 40);
            AddRow(table, Label("История отметок", 11F, Theme.Ink, true), SizeType.Absolute, 33);
            // "Marked" holds the PC-local time taken from the record's timestamp, while
            // "scheduled" holds the time given by the phone.
            taken = Grid("Дата", "Отмечено (время ПК)", "По расписанию", "Препарат", "Текст назначения");
            taken.Columns[4].FillWeight = 180;
            taken.CellDoubleClick += delegate (object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0) return;
                var row = taken.Rows[e.RowIndex];
                // Same as the schedule grid, but here the prescription text is column 4 and the
                // drug name column 3.
                MessageBox.Show(this, Convert.ToString(row.Cells[4].Value), Convert.ToString(row.Cells[3].Value),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            AddRow(table, taken, SizeType.Percent, 60);
        }

        void SettingsPage()
        {
            var page = Page("Настройки телефона", "Время, режим и план врача меняются на телефоне.");
            // A read-only multi-line box that RenderJournal fills with the phone's settings and
            // the doctor's plan.
            rules = new TextBox
            {
                Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Ink,
                BorderStyle = BorderStyle.FixedSingle,
                ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Segoe UI", 12F), WordWrap = true
            };
            // Clears the selection when the box gets focus, so its text is not shown fully
            // highlighted.
            rules.Enter += delegate { rules.SelectionLength = 0; };
            page.Controls.Add(rules);
        }

        void SyncPage()
        {
            var page = Page("Синхронизация", "Откройте «Связь» на телефоне и включите Wi-Fi или Bluetooth.");
            var table = Table(page);
            AddRow(table, Label("Способ связи", 10F, Theme.Muted, true), SizeType.Absolute, 22);
            transport = DarkComboBox();
            // Index 0 stands for Wi-Fi and index 1 for Bluetooth. UseFields, LoadLink and
            // ChangeTransport all rely on this order.
            transport.Items.AddRange(new object[] { "Домашний Wi-Fi", "Bluetooth (сопряжённый телефон)" });
            AddRow(table, transport, SizeType.Absolute, 33);

            AddRow(table, Label("Сопряжённый телефон для Bluetooth", 10F, Theme.Muted, true), SizeType.Absolute, 23);
            bluetooth = DarkComboBox();
            AddRow(table, bluetooth, SizeType.Absolute, 33);
            var bt = Buttons();
            deviceButton = Button("Найти сопряжённые", delegate { FindDevices(); }, false);
            bt.Controls.Add(deviceButton);
            bt.Controls.Add(Button("Настройки Bluetooth Windows", delegate
            {
                // Opens the system Bluetooth settings through the ms-settings URI. If that fails,
                // the error message goes to the status line.
                try { Process.Start(new ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true }); }
                catch (Exception ex) { SetStatus(ex.Message, true); }
            }));
            AddRow(table, bt, SizeType.Absolute, 46);
            AddRow(table, Label("Четыре цифры с телефона · только при сопряжении", 10F, Theme.Muted, true), SizeType.Absolute, 23);
            // The pairing code is limited to four characters, and the KeyPress filter lets only
            // digits and control keys such as backspace through.
            code = new TextBox { MaxLength = 4, AccessibleName = "Четырёхзначный код связи", BackColor = Theme.Panel, ForeColor = Theme.Ink };
            code.KeyPress += delegate (object s, KeyPressEventArgs e) { if (!char.IsControl(e.KeyChar) && (e.KeyChar < '0' || e.KeyChar > '9')) e.Handled = true; };
            AddRow(table, code, SizeType.Absolute, 30);
            auto = new CheckBox { Text = "Обновлять автоматически, пока программа открыта", AutoSize = true };
            AddRow(table, auto, SizeType.Absolute, 31);
            var buttons = Buttons();
            // Both buttons go through UseFields. "Get journal" always syncs, while "Save link"
            // only saves unless a code has been typed.
            syncButton = Button("Получить журнал", delegate { UseFields(true); }, true);
            saveButton = Button("Сохранить связь", delegate { UseFields(false); });
            disableAutoButton = Button("Выключить автообновление", delegate { DisableAuto(); });
            buttons.Controls.Add(syncButton); buttons.Controls.Add(saveButton); buttons.Controls.Add(disableAutoButton);
            AddRow(table, buttons, SizeType.Absolute, 50);
            syncHelp = Label("Копия защищена средствами вашей учётной записи Windows.", 10F, Theme.Muted);
            AddRow(table, syncHelp, SizeType.Percent, 100);
            // The handler is added only after bluetooth, deviceButton and syncHelp exist, because
            // ChangeTransport touches all three.
            transport.SelectedIndexChanged += delegate { ChangeTransport(); };
        }

        /// <summary>
        /// Copies the stored connection into the sync page. A saved Bluetooth address is shown as a
        /// single placeholder entry until FindDevices lists the real paired devices.
        /// ChangeTransport is also called directly, so the enabled states and help text are right
        /// even if setting the index raised no change event.
        /// </summary>
        void LoadLink()
        {
            transport.SelectedIndex = connection.mode == "bt" ? 1 : 0;
            code.Clear();
            auto.Checked = connection.auto;
            if (connection.bluetooth != 0) { bluetooth.Items.Add(new BondedDevice { Name = "Сохранённый телефон", Address = connection.bluetooth }); bluetooth.SelectedIndex = 0; }
            ChangeTransport();
        }

        /// <summary>
        /// Bluetooth controls are enabled only in Bluetooth mode, and the search button also stays
        /// off while a sync runs. Passing false keeps whatever error text SetStatus last wrote into
        /// syncHelp.
        /// </summary>
        void ChangeTransport(bool updateHelp = true)
        {
            bool wifi = transport.SelectedIndex == 0;
            bluetooth.Enabled = !wifi; deviceButton.Enabled = !wifi && !working;
            if (!updateHelp) return;
            syncHelp.ForeColor = Theme.Muted;
            syncHelp.Text = wifi
                ? "Подключите телефон и компьютер к одной домашней сети. Windows найдёт телефон при получении журнала."
                : "Сопрягите устройства в настройках системы. Затем включите Bluetooth-связь на Android и выберите телефон из списка.";
        }

        /// <summary>
        /// Lists paired devices on a worker thread and tries to keep the current choice. The
        /// address to keep comes from the selected item, or from the saved connection when nothing
        /// is selected. The list is rebuilt with one entry per address, keeping the first of any
        /// duplicates. The old address is selected again if it is still present; otherwise a single
        /// remaining device is selected.
        /// </summary>
        async void FindDevices()
        {
            if (working) return;
            deviceButton.Enabled = false;
            try
            {
                var previous = bluetooth.SelectedItem is BondedDevice ? ((BondedDevice)bluetooth.SelectedItem).Address : connection.bluetooth;
                var devices = await Task.Run(() => BluetoothDevices.List());
                if (IsDisposed) return;
                bluetooth.Items.Clear();
                foreach (var device in devices.GroupBy(d => d.Address).Select(g => g.First())) bluetooth.Items.Add(device);
                var match = bluetooth.Items.Cast<BondedDevice>().FirstOrDefault(d => d.Address == previous);
                if (match != null) bluetooth.SelectedItem = match;
                else if (bluetooth.Items.Count == 1) bluetooth.SelectedIndex = 0;
                // The message is marked as a problem when the device list came back empty.
                SetStatus(devices.Count > 0 ? "Выберите сопряжённый телефон." : "Сопряжённых устройств нет. Добавьте телефон в настройках Bluetooth.", devices.Count == 0);
            }
            catch (Exception ex) { if (!IsDisposed) SetStatus("Bluetooth. " + ex.Message, true); }
            finally { if (!IsDisposed) ChangeTransport(false); }
        }

        /// <summary>
        /// pull is true for "get journal" and false for "save link". A typed code means pairing, so
        /// it always leads to Sync even when saving. Without a code, an already stored key is
        /// required. Any validation error is shown through the catch.
        /// </summary>
        void UseFields(bool pull)
        {
            if (working) return;
            try
            {
                var pin = string.IsNullOrWhiteSpace(code.Text) ? null : code.Text.Trim();
                if (pin == null && string.IsNullOrEmpty(connection.key)) throw new ArgumentException("Нажмите «Получить код из 4 цифр» на телефоне и введите его здесь.");
                if (pin != null) PairingClient.Validate(pin);
                // A new object is built so the live connection is replaced only after a sync or
                // save succeeds. The key and phone identity are carried over unchanged.
                var requested = new Connection
                {
                    key = connection.key,
                    auto = auto.Checked,
                    mode = transport.SelectedIndex == 1 ? "bt" : "wifi",
                    device = connection.device,
                    bluetooth = bluetooth.SelectedItem is BondedDevice ? ((BondedDevice)bluetooth.SelectedItem).Address : 0
                };
                if (requested.mode == "bt" && requested.bluetooth == 0) throw new ArgumentException("Выберите сопряжённый телефон.");
                // On sync, connection is replaced inside Sync only after the exchange succeeds.
                if (pull || pin != null) Sync(requested, true, pin);
                else
                {
                    disk.SaveConnection(requested);
                    connection = requested;
                    // After a save with auto-refresh on, the first automatic sync runs about one
                    // second later.
                    nextRefresh = requested.auto ? DateTime.UtcNow.AddSeconds(1) : DateTime.MaxValue;
                    SetStatus("Настройки связи сохранены.", false);
                }
            }
            catch (Exception ex) { SetStatus(ex.Message, true); }
        }

        /// <summary>
        /// Changes the live connection in place and saves it, then unchecks the box and clears the
        /// schedule, so the timer starts no more syncs.
        /// </summary>
        void DisableAuto()
        {
            if (working) return;
            try
            {
                connection.auto = false;
                disk.SaveConnection(connection);
                auto.Checked = false;
                nextRefresh = DateTime.MaxValue;
                SetStatus("Автообновление выключено.", false);
            }
            catch (Exception ex) { SetStatus(ex.Message, true); }
        }

        /// <summary>
        /// Runs one exchange with the phone and applies the result. With a pin, the exchange pairs
        /// first, and without one it uses the stored key. Whether it succeeds or fails, the finally
        /// block clears working and schedules the next automatic attempt.
        /// </summary>
        async void Sync(Connection requested, bool manual, string pin = null)
        {
            if (working) return;
            working = true;
            syncButton.Enabled = false; saveButton.Enabled = false; disableAutoButton.Enabled = false;
            // Called after working is set, so the device search button is disabled for the whole
            // sync.
            ChangeTransport();
            // A timer sync passes the connection itself, so the key in use is noted before the
            // exchange can renew it.
            var usedKey = requested.key;
            if (manual) SetStatus(requested.mode == "wifi" ? "Ищу телефон в домашней сети…" : "Запрашиваю журнал у телефона…", false);
            try
            {
                Journal fresh = await Task.Run(delegate
                {
                    // Without a pin, the stored key text is turned into key material by Link.Key.
                    // With a pin, key stays null and the pin drives pairing.
                    var key = pin == null ? Link.Key(requested.key) : null;
                    // Called from the worker thread with a new key. The bytes become lower-case
                    // hex without separators, for example {0xAB, 0x01} becomes "ab01". For a timer
                    // sync this changes the live connection directly.
                    Action<byte[]> useRenewedKey = value => { requested.key = BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); };
                    var raw = requested.mode == "bt"
                        ? Link.Bluetooth(requested.bluetooth, key, closing.Token, pin, useRenewedKey)
                        : Link.Wifi(Discovery.Find(key, closing.Token), key, closing.Token, pin, useRenewedKey);
                    var parsed = Journal.Parse(raw);
                    // The journal is parsed before anything is written, so a reply that cannot be
                    // parsed is never saved. The cancellation check means a sync cut short by
                    // closing writes nothing.
                    closing.Token.ThrowIfCancellationRequested();
                    disk.SaveJournal(parsed, raw);
                    return parsed;
                });
                // If the form closed during the exchange, the result is not applied. The journal
                // may already have been saved by then.
                if (IsDisposed || closing.IsCancellationRequested) return;
                var deviceChanged = !string.Equals(requested.device, fresh.device, StringComparison.Ordinal);
                requested.device = fresh.device;
                // A timer sync writes the connection only when the phone identity or the key
                // changed, so routine refreshes do not rewrite the file.
                if (manual || deviceChanged || requested.key != usedKey) disk.SaveConnection(requested);
                connection = requested;
                // The code box is cleared only if it still holds the pin that was used, so digits
                // typed during the sync are kept.
                if (pin != null && code.Text == pin) code.Clear();
                // The grids are rebuilt only when the phone, its update stamp or its report day
                // changed. An unchanged refresh therefore keeps the user's scroll position and
                // selection.
                var renderJournal = journal == null || deviceChanged ||
                    journal.updated != fresh.updated || journal.reportDay != fresh.reportDay;
                journal = fresh; lastSync = DateTime.Now;
                if (renderJournal) RenderJournal();
                SetStatus("Журнал получен  " + lastSync.Value.ToString("HH:mm:ss") + "  ·  " + journal.readings.Length + " измерений  ·  " + (requested.mode == "bt" ? "Bluetooth" : "Wi-Fi"), false);
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !closing.IsCancellationRequested)
                {
                    // A phone-not-found message is shown as it is. Other errors get a prefix
                    // saying whether a normal connection or pairing failed.
                    var text = ex is PhoneNotFoundException
                        ? ex.Message
                        : (pin == null ? "Связь не установлена. " : "Сопряжение не удалось. Проверьте четыре цифры и срок действия кода. ") + ex.Message;
                    // Adds a note that the older copy is still shown when one was loaded before.
                    SetStatus(text + (journal != null ? " Показана последняя полученная копия." : ""), true);
                }
            }
            finally
            {
                // The next automatic attempt is 60 s away for Bluetooth and 30 s for Wi-Fi. This
                // applies after success and failure alike, and also after manual syncs.
                working = false; nextRefresh = DateTime.UtcNow.AddSeconds(requested.mode == "bt" ? 60 : 30);
                // Passing false keeps an error written into syncHelp visible instead of resetting
                // it to the default help text.
                if (!IsDisposed) { syncButton.Enabled = true; saveButton.Enabled = true; disableAutoButton.Enabled = true; ChangeTransport(false); }
            }
        }

        /// <summary>
        /// Writes the footer status. Problems are shown in red and are also copied into the help
        /// text on the sync page; syncHelp is checked for null because it exists only once SyncPage
        /// has run.
        /// </summary>
        void SetStatus(string text, bool problem)
        {
            status.Text = text;
            status.ForeColor = problem ? Theme.Red : Theme.Ink;
            if (problem && syncHelp != null) { syncHelp.Text = text; syncHelp.ForeColor = Theme.Red; }
        }

        /// <summary>
        /// Rebuilds every journal view from the current journal. All three grids are cleared first
        /// so rows are never duplicated. The trend chart gets the journal even when it is null.
        /// </summary>
        void RenderJournal()
        {
            readings.Rows.Clear(); meds.Rows.Clear(); taken.Rows.Clear();
            trend.SetJournal(journal);
            if (journal == null)
            {
                lastPressure.Text = "—";
                rules.Text = "Синхронизируйте журнал с телефоном.";
                RenderSummary();
                return;
            }
            // Newest readings come first. Any period other than "morning" or "day" is labelled as
            // evening.
            foreach (var r in journal.readings.OrderByDescending(x => x.ts))
            {
                var p = r.Period;
                var name = p == "morning" ? "Утро" : p == "day" ? "День" : "Вечер";
                var index = readings.Rows.Add(r.day, r.time, name, r.sys, r.dia,
                    r.pulse > 0 ? r.pulse.ToString() : "—", r.note);
                readings.Rows[index].Tag = r;
                var style = readings.Rows[index].Cells[2].Style;
                style.BackColor = p == "morning" ? Color.FromArgb(22, 54, 91)
                    : p == "day" ? Color.FromArgb(243, 199, 74) : Color.FromArgb(163, 69, 8);
                style.ForeColor = p == "day" ? Color.FromArgb(19, 38, 58) : Color.White;
                // Selection colours are set to the period colours, so the period cell keeps its
                // colour when the row is selected.
                style.SelectionBackColor = style.BackColor;
                style.SelectionForeColor = style.ForeColor;
            }
            // The schedule is sorted by its time text, which gives clock order for zero-padded
            // times such as "08:00" before "20:00".
            foreach (var m in journal.meds.OrderBy(m => m.time))
                meds.Rows.Add(m.time, m.name, m.dose);
            foreach (var t in journal.taken.OrderByDescending(x => x.ts))
                taken.Rows.Add(t.day, Journal.LocalTime(t.ts).ToString("HH:mm"), t.time, t.name, t.dose);
            var latest = journal.readings.OrderByDescending(x => x.ts).FirstOrDefault();
            // The "last pressure" card shows the newest reading, or a dash when there are no
            // readings.
            lastPressure.Text = latest == null ? "—" : latest.sys + " / " + latest.dia;
            var settings = journal.settings;
            var lines = new System.Collections.Generic.List<string>
            {
                "Режим телефона  " + PlaceName(settings.active),
                "Измерения  " + (settings.measure ? "напоминания включены" : "напоминания выключены"),
                "Утро  " + settings.morning + "    Вечер  " + settings.evening,
                "Пауза после обнаружения места  " + settings.delay + " мин.",
                "Лекарства  " + (settings.medAlerts ? "напоминания включены" : "напоминания выключены"),
                ""
            };
            // Each of the three place keys is looked up directly in settings.places. The line for
            // each shows whether Wi-Fi and GPS are set, plus its detection mode.
            foreach (var placeKey in new[] { "home", "hotel", "work" })
            {
                var place = settings.places[placeKey];
                lines.Add(PlaceName(placeKey) + "  ·  " + (place.wifiConfigured ? "Wi-Fi сохранён" : "Wi-Fi не задан") +
                    "  ·  " + (place.gpsConfigured ? "GPS сохранён, радиус " + place.radius + " м" : "GPS не задан") +
                    "  ·  " + PlaceMode(place.mode));
            }
            lines.Add(""); lines.Add("Дополнительное лекарство по плану врача");
            var plan = journal.plan;
            lines.Add(plan.enabled ? "План включён" : "План выключен");
            // Thresholds of 0 are left out. Example: sys 150 and dia 0 gives one condition,
            // "верхнее ≥ 150". If both are set, they are joined with "и" when plan.both is true
            // and with "или" otherwise.
            if (plan.sys > 0 || plan.dia > 0)
            {
                var conditions = new System.Collections.Generic.List<string>();
                if (plan.sys > 0) conditions.Add("верхнее ≥ " + plan.sys);
                if (plan.dia > 0) conditions.Add("нижнее ≥ " + plan.dia);
                lines.Add(string.Join(plan.both ? " и " : " или ", conditions));
            }
            // Bare line feeds are turned into the system newline so the multi-line TextBox shows
            // separate lines.
            if (!string.IsNullOrWhiteSpace(plan.text)) lines.Add(plan.text.Replace("\n", Environment.NewLine));
            lines.Add(""); lines.Add("Данные телефона на " + journal.ReportDay().ToString("dd.MM.yyyy"));
            rules.Text = string.Join(Environment.NewLine, lines);
            RenderSummary();
        }

        /// <summary>
        /// Fills the three overview cards and the summary text for the chosen period. It returns
        /// early if the overview page has not been built yet.
        /// </summary>
        void RenderSummary()
        {
            if (summary == null) return;
            if (journal == null)
            {
                summary.Text = "Пока нет копии журнала. Откройте вкладку «Синхронизация».";
                periodMean.Text = "—"; pulse.Text = "—";
                return;
            }
            // The window has 7 or 30 days and ends on the journal's report day, including both
            // ends. For 7 days, report day D gives days D−6 through D.
            var days = period.SelectedIndex == 1 ? 30 : 7;
            var end = journal.ReportDay();
            var first = end.AddDays(-(days - 1));
            var firstKey = first.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var endKey = end.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Ordinal string comparison of yyyy-MM-dd keys matches date order. This relies on
            // r.day using that same form.
            var selected = journal.readings.Where(r => string.CompareOrdinal(r.day, firstKey) >= 0 &&
                string.CompareOrdinal(r.day, endKey) <= 0).ToArray();
            // "all" counts every reading in the window. Readings whose period is none of the three
            // named ones count only there and in no separate bucket.
            var all = Statistics.For(selected);
            var morning = Statistics.For(selected.Where(r => r.Period == "morning"));
            var day = Statistics.For(selected.Where(r => r.Period == "day"));
            var evening = Statistics.For(selected.Where(r => r.Period == "evening"));
            periodMean.Text = all.Mean;
            pulse.Text = all.Pulse;
            summary.Text = all.Count == 0 ? "Нет измерений за этот период." :
                all.Count + " изм.    Диапазон  " + all.MinSys + "–" + all.MaxSys + " / " + all.MinDia + "–" + all.MaxDia +
                "\r\nУтро  " + morning.Mean + "  (" + morning.Count + ")    День  " + day.Mean + "  (" + day.Count + ")    Вечер  " + evening.Mean + "  (" + evening.Count + ")";
        }

        /// <summary>
        /// Maps a place key to its display name. Any unknown value, null included, is shown as
        /// home.
        /// </summary>
        static string PlaceName(string place)
        {
            switch (place)
            {
                case "hotel": return "Отель";
                case "work": return "Работа";
                case "travel": return "Путешествие";
                default: return "Дом";
            }
        }

        /// <summary>
        /// Maps a place's detection mode to text. Any value other than the three named ones is
        /// shown as "Wi-Fi or GPS".
        /// </summary>
        static string PlaceMode(string mode)
        {
            switch (mode)
            {
                case "wifi": return "только Wi-Fi";
                case "gps": return "только GPS";
                case "both": return "Wi-Fi и GPS";
                default: return "Wi-Fi или GPS";
            }
        }

        /// <summary>
        /// Shows the window, then saves each page as screen-0.png, screen-1.png and so on in the
        /// directory, and closes the window. DoEvents lets the page switch lay out and paint before
        /// DrawToBitmap captures the window at its current size.
        /// </summary>
        public void Preview(string directory)
        {
            System.IO.Directory.CreateDirectory(directory);
            Show(); Application.DoEvents();
            for (int i = 0; i < pages.TabCount; i++)
            {
                navigation.SelectedIndex = i; Application.DoEvents();
                using (var bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                    bitmap.Save(System.IO.Path.Combine(directory, "screen-" + i + ".png")); }
            }
            Close();
        }
    }
}
