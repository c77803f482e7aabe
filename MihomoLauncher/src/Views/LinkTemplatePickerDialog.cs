/*
 * Shows the link template catalog as a searchable grid of cards and returns the picked template.
 * The constructor copies the catalog once. On Loaded and on each search change, ApplyFilter drops
 * excluded Clash URLs, keeps names containing the query and chunks the rest into rows for
 * ItemsHost. A card click takes the template from the button's Tag into Selected and closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    /// <summary>Плиточный пикер шаблонов ссылок: карточки рендерятся по 3 в строку.
    /// Результат: выбранный шаблон — в Selected, плюс поиск для длинных списков.</summary>
    public partial class LinkTemplatePickerDialog : FluentWindow
    {
        private const int Columns = 3;

        /// <summary>
        /// Snapshot taken once in the constructor; every filter pass starts again from this full
        /// list.
        /// </summary>
        private readonly List<BlackMatrixService> _all;

        public BlackMatrixService Selected { get; private set; }

        /// <summary>Шаблоны с этими Clash-ссылками в списке не показываются.</summary>
        public HashSet<string> ExcludeClashUrls { get; set; }

        public LinkTemplatePickerDialog()
        {
            InitializeComponent();
            _all = BlackMatrixCatalog.All().ToList();
            Loaded += (s, e) =>
            {
                /* Первичное заполнение списка и фокус в поиск. */
                ApplyFilter(TxtSearch.Text ?? "");
                TxtSearch.Focus();
            };
        }

        private void OnSearchChanged(object sender, RoutedEventArgs e)
        {
            ApplyFilter(TxtSearch.Text ?? "");
        }

        private void ApplyFilter(string query)
        {
            query = (query ?? "").Trim();
            IEnumerable<BlackMatrixService> filtered = _all;
            if (ExcludeClashUrls != null && ExcludeClashUrls.Count > 0)
                filtered = filtered.Where(s => !ExcludeClashUrls.Contains(s.ClashUrl ?? ""));
            if (query.Length > 0)
                filtered = filtered.Where(s => s.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

            var list = filtered.ToList();
            var rows = new List<List<BlackMatrixService>>();
            // Each row holds Columns items except possibly the last: 7 templates give rows of 3, 3
            // and 1, and none gives no rows.
            for (int i = 0; i < list.Count; i += Columns)
                rows.Add(list.GetRange(i, Math.Min(Columns, list.Count - i)));

            ItemsHost.ItemsSource = rows;
        }

        private void OnPick(object sender, RoutedEventArgs e)
        {
            // Ignores clicks whose sender is not a button carrying a template in its Tag.
            if (!(sender is Wpf.Ui.Controls.Button btn)) return;
            if (!(btn.Tag is BlackMatrixService svc)) return;
            Selected = svc;
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
