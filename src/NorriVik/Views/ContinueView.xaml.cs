/*
 * Shows the saved resume entries as poster tiles, each with its progress and a "position /
 * duration" caption, and lets the user resume or remove one. OnShown rebuilds the tiles from
 * Store.Settings.Resume every time the view is shown. Activating a tile or pressing the play
 * button starts VOD playback from the saved position, and removing an entry rebuilds the tiles.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorriVik.Core;
using NorriVik.Ui;

namespace NorriVik.Views
{
    /// <summary>"Продължи гледане": resume entries.</summary>
    public partial class ContinueView : UserControl, IRefreshable, IKeyNav
    {
        public ContinueView()
        {
            InitializeComponent();
            Posters.ItemActivated += _ => Play();
            // Keys the poster grid handles are marked handled so they stop here.
            KeyDown += (_, e) => { if (Posters.HandleKey(e.Key)) e.Handled = true; };
        }

        public void OnShown()
        {
            var items = Store.Settings.Resume.Select(r => new PosterItem
            {
                Title = r.Title, Poster = r.Poster, Tag = r, Progress = r.Progress,
                Subtitle = MainWindow.FmtTime(r.PositionMs) + " / " + MainWindow.FmtTime(r.DurationMs),
                Key = r.Key
            }).ToList();
            Posters.SetItems(items);
            Focus();
        }

        private void BtnPlay_Click(object sender, RoutedEventArgs e) => Play();

        private void Play()
        {
            // Each tile's Tag holds its ResumeEntry, so nothing happens when no tile is selected.
            if (!(Posters.Selected?.Tag is ResumeEntry r)) return;
            MainWindow.Instance.ClearVodQueue();
            MainWindow.Instance.PlayVod(r.Url, r.Title, r.Poster, r.Key, r.PositionMs);
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (!(Posters.Selected?.Tag is ResumeEntry r)) return;
            Store.RemoveResume(r.Key);
            // Rebuilds the tiles from the updated store so the removed entry disappears.
            OnShown();
        }

        public void FocusEnter() => Posters.Focus();

        public bool HandleKey(Key key)
        {
            // Returning false leaves Left at the start of a row, plus Escape and Back, to the
            // caller.
            if (key == Key.Left && Posters.AtRowStart) return false;
            if (key == Key.Escape || key == Key.Back) return false;
            return Posters.HandleKey(key);
        }
    }
}
