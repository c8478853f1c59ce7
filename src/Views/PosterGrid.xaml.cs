using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorriVik.Ui;

namespace NorriVik.Views
{
    /// <summary>
    /// Grid of portrait posters without horizontal scroll: the card width is computed
    /// from the available width and the items are laid out in rows. D-pad navigation
    /// across rows.
    /// </summary>
    public partial class PosterGrid : UserControl
    {
        private const double MinCard = 150;
        private const double CardGap = 12;

        public event Action<PosterItem> SelectionChanged;
        public event Action<PosterItem> ItemActivated;

        private List<PosterItem> _items = new();
        private PosterItem _selected;
        private int _columns = 1;
        private readonly DispatcherTimer _resizeDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };

        public PosterGrid()
        {
            InitializeComponent();
            // debounce the rebuild while resizing, so the grid does not jump around
            _resizeDebounce.Tick += (_, __) => { _resizeDebounce.Stop(); Rebuild(); };
            // Each size change restarts the 120 ms timer, so Rebuild runs once, 120 ms after the
            // last change.
            SizeChanged += (_, __) => { _resizeDebounce.Stop(); _resizeDebounce.Start(); };
        }

        public PosterItem Selected => _selected;

        public void SetItems(IEnumerable<PosterItem> items)
        {
            // The items are copied into a new list, and null becomes an empty list.
            _items = items != null ? new List<PosterItem>(items) : new List<PosterItem>();
            _selected = null;
            Rebuild();
            // An empty list leaves nothing selected and raises no SelectionChanged.
            if (_items.Count > 0) Select(_items[0], notify: true);
        }

        /// <summary>Card width is computed from the total available width.</summary>
        private void Rebuild()
        {
            // Before the first layout ActualWidth is 0, so assume 900; 900 - 14 = 886.
            var full = (ActualWidth > 0 ? ActualWidth : 900) - 14;   // minus the paddings
            // Each column needs at least MinCard plus the gap: 886 / 162 = 5.47, so 5 columns.
            // Never fewer than 1.
            var cols = Math.Max(1, (int)(full / (MinCard + CardGap)));
            _columns = cols;
            // With 5 columns: floor(886 / 5) - 12 = 165. In a very narrow view the width falls
            // back to 90.
            var cardW = Math.Floor(full / cols) - CardGap;
            cardW = Math.Max(90, cardW);

            foreach (var it in _items) it.CardW = cardW;

            // rows = chunks of N cells
            var rows = new List<List<PosterItem>>();
            for (var i = 0; i < _items.Count; i += cols)
                rows.Add(_items.GetRange(i, Math.Min(cols, _items.Count - i)));
            // ScrollTo expects ItemsSource to be exactly this list of rows.
            RowList.ItemsSource = rows;
            EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // mouse: single click = select, double click = activate
        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PosterItem item)
            {
                // The item is selected before activation, so handlers see it as Selected.
                if (e.ClickCount >= 2) { Select(item, notify: true); ItemActivated?.Invoke(item); }
                else Select(item, notify: true);
            }
        }

        public void Select(PosterItem item, bool notify)
        {
            if (_selected != null) _selected.IsSelected = false;
            _selected = item;
            if (item != null) item.IsSelected = true;
            if (notify) SelectionChanged?.Invoke(item);
        }

        /// <summary>Cursor is in the first cell of its row - the view moves focus to
        /// the category column when Left is pressed (nowhere to go inside the grid).</summary>
        public bool AtRowStart
        {
            get
            {
                if (_selected == null) return true;
                var idx = _items.IndexOf(_selected);
                return idx <= 0 || (idx % Math.Max(1, _columns)) == 0;
            }
        }

        /// <summary>Cursor is in the last cell of its row (or the last item overall) -
        /// Right has nowhere to go inside the grid.</summary>
        public bool AtRowEnd
        {
            get
            {
                if (_selected == null) return true;
                var idx = _items.IndexOf(_selected);
                // The last item counts as a row end even in a partial row; with 7 items in 5
                // columns, index 6 is the end.
                if (idx < 0 || idx >= _items.Count - 1) return true;
                return ((idx + 1) % Math.Max(1, _columns)) == 0;
            }
        }

        /// <summary>Returns true if the key is handled by the grid.</summary>
        public bool HandleKey(Key key)
        {
            if (_items.Count == 0) return false;
            var idx = _selected == null ? -1 : _items.IndexOf(_selected);
            // With no selection, movement starts from index 0.
            if (idx < 0) idx = 0;

            switch (key)
            {
                // Left and Right move straight through the list. From the first cell of a row,
                // Left goes to the last cell of the previous row.
                case Key.Left: idx = Math.Max(0, idx - 1); break;
                case Key.Right: idx = Math.Min(_items.Count - 1, idx + 1); break;
                // Up from the first row clamps to index 0 instead of keeping the column. Down into
                // a partial last row clamps to the last item; with 7 items and 5 columns, 3 goes
                // to 6.
                case Key.Up: idx = Math.Max(0, idx - _columns); break;
                case Key.Down: idx = Math.Min(_items.Count - 1, idx + _columns); break;
                case Key.Enter:
                    ItemActivated?.Invoke(_selected);   // opens the selected title
                    return true;
                default: return false;
            }
            // SelectionChanged is raised even when clamping leaves the index unchanged.
            Select(_items[idx], notify: true);
            ScrollTo(idx);
            return true;
        }

        private void ScrollTo(int itemIndex)
        {
            // scroll to the row containing the cell
            if (RowList.ItemsSource is not List<List<PosterItem>> rows || rows.Count == 0) return;
            // With 5 columns, item 7 is in row 1. The clamp keeps the index within the rows that
            // exist.
            var row = Math.Clamp(itemIndex / Math.Max(1, _columns), 0, rows.Count - 1);
            RowList.ScrollIntoView(rows[row]);
        }
    }
}
