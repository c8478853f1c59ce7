/*
 * Lists the user's favorite live channels with their current EPG programme. OnShown loads all live
 * channels and keeps those whose stream_id is in the favorites, in favorites order. It then binds
 * the rows, updates the count and empty texts, hands the channels to the main window as the
 * playback list, selects the first row and applies locally cached EPG. Enter or a double-click
 * plays the selected channel live. Any failure while loading is shown as a toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorriVik.Core;
using NorriVik.Ui;

namespace NorriVik.Views
{
    /// <summary>Favorites: channel list with live EPG.</summary>
    public partial class FavoritesView : UserControl, IRefreshable, IKeyNav
    {
        /// <summary>
        /// The same list instance is refilled on each OnShown.
        /// </summary>
        private readonly List<ChannelRow> _rows = new List<ChannelRow>();

        public FavoritesView()
        {
            InitializeComponent();
            // Enter also plays when the key arrives as a normal KeyDown event rather than through
            // HandleKey.
            KeyDown += (_, e) => { if (e.Key == Key.Enter) Play(); };
        }

        /// <summary>
        /// Async void, so every exception must be caught inside; the catch below shows it as a
        /// toast.
        /// </summary>
        public async void OnShown()
        {
            try
            {
                var all = await AppState.AllLiveAsync(false, default);
                // keep the user's favorites order
                var chans = Store.Settings.Favorites.Select(id => all.FirstOrDefault(c => c.stream_id == id))
                                                    .Where(c => c != null).ToList();
                // Favorite ids with no matching channel are dropped, so favorites [5, 9, 2] with
                // no channel 9 give rows 5 then 2.
                _rows.Clear();
                foreach (var ch in chans) _rows.Add(new ChannelRow(ch));
                // Clearing ItemsSource first forces a rebind, because the same list instance is
                // assigned again.
                ChannelList.ItemsSource = null;
                ChannelList.ItemsSource = _rows;
                CountText.Text = _rows.Count == 0 ? "" : $"{_rows.Count} канала";
                EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                MainWindow.Instance.SetPlaybackList(chans, AppState.CurrentChannel);
                if (_rows.Count > 0) ChannelList.SelectedIndex = 0;
                var now = AppState.NowMs();
                foreach (ChannelRow row in _rows)
                {
                    // Only locally held EPG is read, and a null result leaves the row without
                    // programme info.
                    var p = AppState.Epg.GetLocal(row.Ch);
                    if (p != null) row.ApplyEpg(p, now);
                }
            }
            catch (Exception ex) { MainWindow.Instance.ShowToast("Грешка: " + ex.Message, 3); }
        }

        private void ChannelList_DoubleClick(object sender, MouseButtonEventArgs e) => Play();

        private void Play()
        {
            if (!(ChannelList.SelectedItem is ChannelRow row)) return;
            MainWindow.Instance.PlayLive(row.Ch, true);
        }

        public void FocusEnter() => KeyNavHelp.FocusList(ChannelList);

        public bool HandleKey(Key key)
        {
            switch (key)
            {
                case Key.Up: KeyNavHelp.Step(ChannelList, -1); return true;
                case Key.Down: KeyNavHelp.Step(ChannelList, 1); return true;
                case Key.Enter: Play(); return true;
            }
            // Keys other than Up, Down and Enter go back to the caller.
            return false;
        }
    }
}
