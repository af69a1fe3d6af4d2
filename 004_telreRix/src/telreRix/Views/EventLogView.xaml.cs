/*
 * Shows two log lists in one ListView: filtered component events on the first tab and activity
 * records on the later tabs. LoadEventLogs reads the combo box filters and the selected tab,
 * queries the matching repository, and turns each record into an EventLogRow in the bound
 * EventLogs collection. LogTabChanged swaps the XAML GridView for a GridView built in code on the
 * later tabs. UpdateMessageColumnWidth then fits the columns to the control's width.
 * InitializeFilters must run before filter or tab changes trigger any loading, because until then
 * m_isInitialized stays false. On later tabs, selected rows can be copied to the clipboard as
 * tab-separated text.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using lordaLin;
using lordaLin.EventLog;
using lordaLin.Resources;
using lordaLin.UI;
using System.Collections.Generic;

namespace telreRix.Views
{
    public partial class EventLogView : UserControl
    {
        /// <summary>
        /// Stays false until InitializeFilters finishes, so selection events raised while the combo
        /// boxes are filled do not start a load.
        /// </summary>
        private bool m_isInitialized;
        /// <summary>
        /// Blocks nested LoadEventLogs calls while a load is running.
        /// </summary>
        private bool m_isLoading;

        /// <summary>
        /// Looks up a localized string and falls back to the key itself, so a missing resource
        /// shows the key rather than null.
        /// </summary>
        private static string Text(string key) =>
            Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;
        /// <summary>
        /// Null or empty becomes "-". Otherwise it looks up the resource "LogValue_" + value, and
        /// if there is none it shows the raw value.
        /// </summary>
        private static string Value(string value)
        {
            return string.IsNullOrEmpty(value) ? "-" : Strings.ResourceManager.GetString("LogValue_" + value, Strings.Culture) ?? value;
        }
        /// <summary>
        /// Shows "-" for missing text, without any resource lookup.
        /// </summary>
        private static string Present(string value)
        {
            return string.IsNullOrEmpty(value) ? "-" : value;
        }
        /// <summary>
        /// The ListView binds to this collection through DataContext = this. LoadEventLogs refills
        /// it on every load.
        /// </summary>
        public ObservableCollection<EventLogRow> EventLogs { get; } = new ObservableCollection<EventLogRow>();

        public EventLogView()
        {
            // Initializar controles XAML
            InitializeComponent();

            // comprueba el binding de la Ventana, ya hemos cargado los controles "InitializeComponent()"
            this.DataContext = this;

            // Keeps the GridView declared in XAML so LogTabChanged can restore it when the first
            // tab is selected again.
            m_eventView = (GridView) EventListView.View;
            EventTab.Header = Text("LogEvents");
            AuthTab.Header = Text("LogAuth");
            CopyLogRowsMenu.Header = Text("LogCopyRows");

            // Runs before InitializeFilters and LoadEventLogs, which both call GetComponentText
            // and GetLevelText on this instance.
            EventLogResourceRepo.Instance.Initialize();
        }

        /// <summary>
        /// Fills all three filters. The first entry of each has a null or 0 value, meaning no
        /// filter.
        /// </summary>
        public void InitializeFilters()
        {
            // Desactivar eventos de cambio de selección durante la inicialización
            m_isInitialized = false;

            // Limpiar los ComboBox
            ComponentComboBox.Items.Clear();
            // Clearing makes repeated calls rebuild the lists instead of appending duplicates.
            LevelComboBox.Items.Clear();
            PeriodComboBox.Items.Clear();

            // Componentes
            ComponentComboBox.Items.Add(new ComboBoxItem<EventLogComponent?> { Text = Strings.eventLogFilterAll, Value = null });
            ComponentComboBox.Items.Add(new ComboBoxItem<EventLogComponent?> { Text = EventLogResourceRepo.Instance.GetComponentText(EventLogComponent.CYVOZA), Value = EventLogComponent.CYVOZA });
            ComponentComboBox.Items.Add(new ComboBoxItem<EventLogComponent?> { Text = EventLogResourceRepo.Instance.GetComponentText(EventLogComponent.ACCESS_SERVICE), Value = EventLogComponent.ACCESS_SERVICE });
            ComponentComboBox.Items.Add(new ComboBoxItem<EventLogComponent?> { Text = EventLogResourceRepo.Instance.GetComponentText(EventLogComponent.FULL_ACTIVE_DIRECTORY), Value = EventLogComponent.FULL_ACTIVE_DIRECTORY });
            ComponentComboBox.Items.Add(new ComboBoxItem<EventLogComponent?> { Text = EventLogResourceRepo.Instance.GetComponentText(EventLogComponent.FULL_ACTIVE_DIRECTORY_AGENT), Value = EventLogComponent.FULL_ACTIVE_DIRECTORY_AGENT });
            ComponentComboBox.Items.Add(new ComboBoxItem<EventLogComponent?> { Text = EventLogResourceRepo.Instance.GetComponentText(EventLogComponent.NPS), Value = EventLogComponent.NPS });
            ComponentComboBox.Items.Add(new ComboBoxItem<EventLogComponent?> { Text = EventLogResourceRepo.Instance.GetComponentText(EventLogComponent.SELTEZA_EVENT_LOG_SERVICE), Value = EventLogComponent.SELTEZA_EVENT_LOG_SERVICE });
            ComponentComboBox.Items.Add(new ComboBoxItem<EventLogComponent?> { Text = EventLogResourceRepo.Instance.GetComponentText(EventLogComponent.SELTEZA_AGENT), Value = EventLogComponent.SELTEZA_AGENT });
            ComponentComboBox.SelectedIndex = 0;

            // Niveles
            LevelComboBox.Items.Add(new ComboBoxItem<EventLogLevel?> { Text = Strings.eventLogFilterAll, Value = null });
            LevelComboBox.Items.Add(new ComboBoxItem<EventLogLevel?> { Text = EventLogResourceRepo.Instance.GetLevelText(EventLogLevel.Information), Value = EventLogLevel.Information });
            LevelComboBox.Items.Add(new ComboBoxItem<EventLogLevel?> { Text = EventLogResourceRepo.Instance.GetLevelText(EventLogLevel.Warning), Value = EventLogLevel.Warning });
            LevelComboBox.Items.Add(new ComboBoxItem<EventLogLevel?> { Text = EventLogResourceRepo.Instance.GetLevelText(EventLogLevel.Error), Value = EventLogLevel.Error });
            LevelComboBox.SelectedIndex = 0;

            // Períodos
            PeriodComboBox.Items.Add(new ComboBoxItem<int> { Text = Strings.eventLogFilterAll, Value = 0 });
            PeriodComboBox.Items.Add(new ComboBoxItem<int> { Text = Strings.eventLogFilterToday, Value = 1 });
            PeriodComboBox.Items.Add(new ComboBoxItem<int> { Text = Strings.eventLogFilter7Days, Value = 2 });
            PeriodComboBox.Items.Add(new ComboBoxItem<int> { Text = Strings.eventLogFilter30Days, Value = 3 });
            // The period filter starts at index 2, the last 7 days, instead of "all".
            PeriodComboBox.SelectedIndex = 2;

            // Reactivar eventos de cambio de selección
            m_isInitialized = true;
        }

        /// <summary>
        /// On the first tab it queries EventRepo with component, level and period. On later tabs it
        /// queries ActivityRepo with the period only, since those combo boxes are hidden there.
        /// Both queries pass 200.
        /// </summary>
        public void LoadEventLogs()
        {
            if (m_isLoading)
                return;
            m_isLoading = true;

            // Clearing first means a new load replaces the old rows and never adds to them.
            EventLogs.Clear();

            // A null Value (the "all" entry) or no selection both pass null, meaning no component
            // filter. The level filter works the same way.
            EventLogComponent? component = (ComponentComboBox.SelectedItem as ComboBoxItem<EventLogComponent?>)?.Value;
            EventLogLevel? level = (LevelComboBox.SelectedItem as ComboBoxItem<EventLogLevel?>)?.Value;

            DateTime? date = null;
            // Chooses by index, not by the item's Value. Index 0 and any unknown index leave date
            // null, so there is no time bound.
            switch (PeriodComboBox.SelectedIndex)
            {
                // Today's local midnight converted to UTC, so in UTC+2 the bound is 22:00 UTC of
                // the previous day.
                case 1:
                    // Convert local day to UTC
                    date = DateTime.Today.ToUniversalTime();
                    break;
                case 2:
                    date = DateTime.UtcNow.AddDays(-7);
                    break;
                case 3:
                    date = DateTime.UtcNow.AddDays(-30);
                    break;
            }

            // Any tab after the first loads activity records. That branch also sets Details, which
            // copying needs.
            if (LogTabs.SelectedIndex > 0)
            {
                foreach (var record in ActivityRepo.Query(false, date, 200))
                {
                    // Both RDP logon and logoff share the label "RDP". Other kinds go through the
                    // "LogValue_" resource lookup.
                    var row = new EventLogRow
                    {
                        Time = FormatLocalTime(record.OccurredAt),
                        Type = record.Kind == "rdp_logon" || record.Kind == "rdp_logoff" ? "RDP" : Value(record.Kind),
                        RemoteIp = Present(record.RemoteIp),
                        Mfa = Present(record.MfaUser),
                        Login = Present(record.LoginUser),
                        Method = Value(record.Method),
                        Result = Value(record.Result)
                    };
                    // The labels here must match the column headers that LogTabChanged builds,
                    // because GetSelectedLogText finds each cell by comparing its label to the
                    // header text.
                    row.Details.Add(new LogDetail(Strings.eventLogTime, row.Time));
                    row.Details.Add(new LogDetail(Text("LogType"), row.Type));
                    row.Details.Add(new LogDetail(Text("LogIp"), row.RemoteIp));
                    row.Details.Add(new LogDetail(Text("LogMfa"), row.Mfa));
                    row.Details.Add(new LogDetail(Text("LogLogin"), row.Login));
                    row.Details.Add(new LogDetail(Text("LogMethod"), row.Method));
                    row.Details.Add(new LogDetail(Text("LogResult"), row.Result));
                    // Message holds one "label<TAB>value" line per detail. Summary exposes only
                    // the first line, which is the time.
                    row.Message = string.Join(Environment.NewLine, row.Details.Select(detail => $"{detail.Label}\t{detail.Value}"));
                    EventLogs.Add(row);
                }
                // The early return skips the event branch, so this path must reset m_isLoading
                // itself.
                FocusFirstItem();
                m_isLoading = false;
                return;
            }

            // Component, level and message text come from the resource repository rather than from
            // raw values. Details stays empty, so these rows cannot be copied.
            foreach (var item in EventRepo.Query(component, level, date, 200))
            {
                string component_text = EventLogResourceRepo.Instance.GetComponentText(item.Component);
                string level_text = EventLogResourceRepo.Instance.GetLevelText(item.Level);
                string message = EventLogResourceRepo.Instance.GetMessageText(item.MessageId, item.Parameters);

                EventLogs.Add(new EventLogRow
                {
                    Time = FormatLocalTime(item.CreatedAt),
                    Component = component_text,
                    Level = level_text,
                    Message = message
                });
            }
            FocusFirstItem();
            m_isLoading = false;
        }

        /// <summary>
        /// Text without an offset is read as UTC, converted to local time and formatted to the
        /// minute. Text that does not parse is returned unchanged.
        /// </summary>
        internal static string FormatLocalTime(string utcText)
        {
            // Timestamps without offset are treated as UTC and shown in local time.
            if (DateTime.TryParse(utcText, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime utc))
                return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            return utcText;
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadEventLogs();
        }

        /// <summary>
        /// Fires during InitializeComponent before m_eventView is set, which is why the null guard
        /// returns early then.
        /// </summary>
        private void LogTabChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_eventView == null || EventListView == null)
                return;

            bool eventTab = LogTabs.SelectedIndex == 0;
            // The first tab allows single selection only. Later tabs allow extended selection for
            // multi-row copy.
            EventListView.SelectionMode = eventTab ? SelectionMode.Single : SelectionMode.Extended;
            ComponentComboBox.Visibility = LevelComboBox.Visibility = eventTab ? Visibility.Visible : Visibility.Collapsed;
            if (eventTab)
                EventListView.View = m_eventView;
            else
            {
                // Assigning the same GridView to the second TabControl page destroys its bindings.
                GridView view = new GridView();
                // Adds one text column bound to a row property. The same property also feeds the
                // tooltip, so trimmed text can still be read in full.
                Action<string, string, double> add = (header, property, width) =>
                {
                    FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
                    text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(property));
                    text.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(property));
                    text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                    text.SetValue(TextBlock.PaddingProperty, new Thickness(8, 0, 0, 0));
                    view.Columns.Add(new GridViewColumn { Header = header, Width = width, CellTemplate = new DataTemplate { VisualTree = text } });
                };
                // These headers use the same strings as the Details labels set in LoadEventLogs.
                add(Strings.eventLogTime, "Time", 145);
                add(Text("LogType"), "Type", 160);
                add(Text("LogIp"), "RemoteIp", 140);
                add(Text("LogMfa"), "Mfa", 160);
                add(Text("LogLogin"), "Login", 160);
                add(Text("LogMethod"), "Method", 110);
                add(Text("LogResult"), "Result", 100);
                EventListView.View = view;
            }
            // Before InitializeFilters this only switches the view. Loading waits until the
            // filters exist.
            if (m_isInitialized)
                LoadEventLogs();
            // Runs once now and again at Loaded priority, after layout has updated ActualWidth for
            // the new view.
            UpdateMessageColumnWidth();
            Dispatcher.BeginInvoke(new Action(UpdateMessageColumnWidth), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Returns an empty string unless a later tab is showing a GridView with selected rows.
        /// Otherwise it returns a header line and then one line per selected row.
        /// </summary>
        public string GetSelectedLogText()
        {
            if (!(EventListView.View is GridView gridView) || LogTabs.SelectedIndex <= 0 || EventListView.SelectedItems.Count == 0)
                return string.Empty;

            // Preserve the visible grid order: selection order is an implementation detail.
            var selected = new HashSet<EventLogRow>(EventListView.SelectedItems.Cast<EventLogRow>());
            string[] headers = gridView.Columns.Select(column => Convert.ToString(column.Header)).ToArray();
            var lines = new List<string> { string.Join("\t", headers.Select(EscapeClipboardCell)) };
            foreach (EventLogRow row in EventListView.Items)
            {
                if (!selected.Contains(row))
                    continue;
                lines.Add(string.Join(
                    "\t",
                    headers.Select(header => EscapeClipboardCell(row.Details.FirstOrDefault(detail => detail.Label == header)?.Value ?? string.Empty))));
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Wraps a value in quotes only if it contains a tab, line break or quote, and doubles any
        /// inner quotes. So a"b becomes "a""b", while plain text is left as is.
        /// </summary>
        private static string EscapeClipboardCell(string value)
        {
            value = value ?? string.Empty;
            if (value.IndexOfAny(new[] { '\t', '\r', '\n', '"' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private void CanCopyLogRows(object sender, CanExecuteRoutedEventArgs e)
        {
            // Uses the same tab and selection checks as GetSelectedLogText, so the menu item is
            // disabled when copying would yield nothing.
            e.CanExecute = LogTabs.SelectedIndex > 0 && EventListView.SelectedItems.Count > 0;
            e.Handled = true;
        }

        private void CopyLogRows(object sender, ExecutedRoutedEventArgs e)
        {
            string text = GetSelectedLogText();
            if (text.Length == 0)
                return;
            try
            {
                // The true argument asks for the data to stay on the clipboard after the
                // application exits. ExternalException is thrown when the clipboard cannot be
                // opened.
                Clipboard.SetDataObject(text, true);
            }
            catch (System.Runtime.InteropServices.ExternalException ex)
            {
                Logger.Error("Unable to copy selected log rows: " + ex.Message);
                MessageBox.Show(Strings.MSGUnknownError, Strings.SettingsTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Every filter combo box shares this handler and reloads with all the current filters.
        /// </summary>
        private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // No carga nada durante la inicialización
            if (!m_isInitialized)
                return;

            // Punto independiente de los filtros
            LoadEventLogs();
        }

        private void EventGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void EventListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Recalcular el ancho de la columna Message cuando cambie el tamaño del ListView
            UpdateMessageColumnWidth();
        }

        private GridView m_eventView;

        /// <summary>
        /// On tabs 1 and 2 it splits the width among seven columns by weight. On the first tab it
        /// stretches only MessageColumn. Any other case returns early.
        /// </summary>
        private void UpdateMessageColumnWidth()
        {
            if (LogTabs == null)
                return;

            // With ActualWidth 1000 and an assumed scroll bar width of 17, the usable width is
            // 971. The tab 1 weights add up to 875, so the first column becomes floor(971*145/875)
            // = 160.
            if (LogTabs.SelectedIndex == 1 || LogTabs.SelectedIndex == 2)
            {
                if (!(EventListView.View is GridView gridView))
                    return;
                double[] weights = LogTabs.SelectedIndex == 1
                    ? new[] { 145d, 130d, 120d, 150d, 145d, 95d, 90d }
                    : new[] { 145d, 130d, 120d, 125d, 180d, 195d, 80d };
                // Leaves the widths unchanged if the column count does not match the weights or
                // the control has no width yet.
                if (gridView.Columns.Count != weights.Length || EventListView.ActualWidth <= 0)
                    return;
                double available = Math.Max(0, EventListView.ActualWidth - SystemParameters.VerticalScrollBarWidth - 12);
                double total = weights.Sum();
                for (int i = 0; i < weights.Length; i++)
                    gridView.Columns[i].Width = Math.Floor(available * weights[i] / total);
                return;
            }

            // Covers tabs beyond index 2, which keep the widths set when their columns were built.
            if (LogTabs.SelectedIndex > 0)
                return;

            // Calcular el ancho disponible restando el ancho de la primera columna y el ancho del scrollbar
            double firstColumnWidth = 350;

            // Obtener el ScrollViewer para verificar si está visible el scrollbar
            ScrollViewer scrollViewer = FindScrollViewer(EventListView);
            // Reserves scroll bar space only when the vertical bar is actually shown.
            double scrollBarWidth = 0;

            if (scrollViewer != null && scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                scrollBarWidth = SystemParameters.VerticalScrollBarWidth;
            }

            // Margen extra para asegurar que no aparezca el scrollbar horizontal
            double safetyMargin = 8;

            // Calcular el ancho disponible restando el ancho de la primera columna y el ancho del scrollbar
            double availableWidth = EventListView.ActualWidth - firstColumnWidth - scrollBarWidth - safetyMargin;

            // Actualizar el ancho de la columna
            MessageColumn.Width = Math.Max(200, availableWidth);
        }

        // Método auxiliar para encontrar el ScrollViewer dentro del ListView
        private ScrollViewer FindScrollViewer(DependencyObject parent)
        {
            // Searches depth-first and returns the first ScrollViewer found, or null if there is
            // none.
            if (parent == null)
                return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is ScrollViewer scrollViewer)
                    return scrollViewer;

                ScrollViewer result = FindScrollViewer(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Selects and scrolls to the first row. Focus is deferred through the dispatcher because
        /// the row container may not exist until layout runs.
        /// </summary>
        public void FocusFirstItem()
        {
            if (EventListView.Items.Count > 0)
            {
                // 1. Asegurarnos de que el primer elemento esté seleccionado
                EventListView.SelectedIndex = 0;

                // 2. Hacer scroll al primer elemento para que sea visible
                EventListView.ScrollIntoView(EventListView.Items[0]);

                // 3. Asegurar que se le dé el foco (esto es crucial)
                EventListView.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Obtener el contenedor del item y darle foco
                    if (EventListView.ItemContainerGenerator.ContainerFromIndex(0) is ListViewItem listViewItem)
                        listViewItem.Focus();
                }));
            }
        }
    }

    /// <summary>
    /// Holds one label and value pair. It is used both to build the Message text and to find
    /// clipboard cells by header.
    /// </summary>
    public sealed class LogDetail
    {
        public string Label { get; }
        public string Value { get; }

        public LogDetail(string label, string value)
        {
            Label = label;
            Value = value;
        }
    }

    /// <summary>
    /// A single row type serves both lists. Event rows fill Component, Level and Message, while
    /// activity rows fill the remaining text properties and Details.
    /// </summary>
    public sealed class EventLogRow
    {
        public string Type { get; set; }
        public string RemoteIp { get; set; }
        public string Mfa { get; set; }
        public string Login { get; set; }
        public string Method { get; set; }
        public string Result { get; set; }
        public string Time { get; set; }
        public string Component { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public string Summary { get { return (Message ?? string.Empty).Split('\n')[0]; } }
        public List<LogDetail> Details { get; } = new List<LogDetail>();
    }
}
