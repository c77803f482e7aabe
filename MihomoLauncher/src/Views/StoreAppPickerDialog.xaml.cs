/*
 * Shows a searchable list of the apps returned by StoreApps.Query and lets the user pick one. On
 * success it sets DialogResult to true and exposes the row's name, Aumid and Exe through the
 * Selected properties. When the window loads, the query runs off the UI thread and its results are
 * sorted by name into _all. ApplyFilter then copies the matching subset into _rows, the collection
 * bound to the list. Typing in the search box re-runs only the filter, while the reload button
 * repeats the whole load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    public partial class StoreAppPickerDialog : Wpf.Ui.Controls.FluentWindow
    {
        public class StoreRow
        {
            public string Name { get; set; }
            public string Aumid { get; set; }
            public string Exe { get; set; }
        }

        public string SelectedName { get; private set; }
        public string SelectedAumid { get; private set; }
        public string SelectedExe { get; private set; }

        /// <summary>
        /// Bound once as LstApps.ItemsSource. ApplyFilter clears and refills this same instance
        /// instead of replacing it, so the list keeps its source.
        /// </summary>
        readonly ObservableCollection<StoreRow> _rows = new ObservableCollection<StoreRow>();
        /// <summary>
        /// Unfiltered, name-sorted result of the last load. It is replaced on every load and is
        /// empty when the query throws.
        /// </summary>
        List<StoreRow> _all = new List<StoreRow>();

        public StoreAppPickerDialog()
        {
            InitializeComponent();
            LstApps.ItemsSource = _rows;
            UiHelpers.FillLastGridColumn(LstApps);
            Loaded += async (s, e) => await LoadAppsAsync();
        }

        async Task LoadAppsAsync()
        {
            LoadingPanel.Visibility = Visibility.Visible;
            try
            {
                // The query runs on a thread-pool thread, so the window stays responsive while the
                // loading panel is visible.
                var apps = await Task.Run(() => StoreApps.Query());
                _all = apps
                    .Select(a => new StoreRow { Name = a.Name, Aumid = a.Aumid, Exe = a.Exe })
                    .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch
            {
                // Any failure leaves an empty list, so the dialog shows zero apps rather than an
                // error.
                _all = new List<StoreRow>();
            }
            LoadingPanel.Visibility = Visibility.Collapsed;
            ApplyFilter();
        }

        void ApplyFilter()
        {
            // Skips the call until all three named controls exist, as can happen when TextChanged
            // is raised during InitializeComponent.
            if (TxtSearch == null || LstApps == null || LblHint == null)
                return;

            string q = (TxtSearch.Text ?? "").Trim();
            IEnumerable<StoreRow> rows = _all;
            if (q.Length > 0)
            {
                // Case-insensitive substring match on either name or Aumid. For example, q =
                // "calc" keeps a row named "Calculator".
                rows = rows.Where(r =>
                    (r.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (r.Aumid ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            _rows.Clear();
            foreach (var row in rows)
                _rows.Add(row);

            // Preselecting the first match lets Pick work without a click. With no matches,
            // nothing is selected.
            if (_rows.Count > 0)
                LstApps.SelectedIndex = 0;

            LblHint.Text = _rows.Count + " приложений найдено.";
        }

        void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        async void OnReload(object sender, RoutedEventArgs e)
        {
            await LoadAppsAsync();
        }

        void OnPick(object sender, RoutedEventArgs e)
        {
            var row = LstApps.SelectedItem as StoreRow;
            // Pick with no selection does nothing and leaves the dialog open.
            if (row == null)
                return;
            SelectedName = row.Name;
            SelectedAumid = row.Aumid;
            SelectedExe = row.Exe;
            DialogResult = true;
            Close();
        }

        void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
