using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PrineRo.Desktop;

public partial class MainWindow
{
    // LoadEditorsAsync calls this after the media library, because a playlist's tracks are painted
    // from its music items.
    async Task LoadMusicAsync()
    {
        using (var doc = await _api.GetAsync("api/playlists"))
        {
            PlaylistChoices.Clear();
            foreach (var item in Items(doc.RootElement, "playlists"))
                PlaylistChoices.Add(new PlaylistChoice(Text(item, "id"), Text(item, "name", "Playlist"), Items(item, "trackIds").Select(x => x.ToString())));
            // Clearing the list dropped the choice; the first playlist is chosen, which paints its
            // tracks.
            if (PlaylistChoices.Count > 0) PlaylistBox.SelectedIndex = 0;
        }
        using (var doc = await _api.GetAsync("api/music/schedules")) FillMusicSchedules(doc.RootElement);
    }

    void FillMusicSchedules(JsonElement root)
    {
        MusicSchedules.Clear();
        foreach (var item in Items(root, "schedules")) MusicSchedules.Add(MusicScheduleEditor.FromJson(item));
    }

    void PlaylistBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Every music item is listed, ticked when the chosen playlist holds it, so a tick adds a
        // track and an untick removes it. No choice leaves the list empty.
        PlaylistTracks.Clear();
        if (PlaylistBox.SelectedItem is not PlaylistChoice playlist) return;
        foreach (var media in MediaLibrary.Where(x => x.Category == "music"))
            PlaylistTracks.Add(new PlaylistTrackEditor(media.Id, media.Name, playlist.TrackIds.Contains(media.Id)));
    }

    async void SavePlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistBox.SelectedItem is not PlaylistChoice playlist) { MessageBox.Show(this, "Choose a playlist first.", "PrineRo"); return; }
        var trackIds = PlaylistTracks.Where(x => x.Selected).Select(x => x.Id).ToArray();
        try
        {
            using var _ = await _api.PostAsync("api/playlists/save", new { id = playlist.Id, trackIds });
            // The choice keeps the saved tracks, so choosing the playlist again shows them ticked.
            playlist.TrackIds.Clear();
            playlist.TrackIds.UnionWith(trackIds);
            PlaylistStatusText.Text = $"{playlist.Name} saved with {trackIds.Length} track(s).";
        }
        catch (Exception error) { ShowError("Save playlist", error); }
    }

    async void MusicControl_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag names the action (play, pause, next or stop). The pause button asks to
        // resume while the service last reported the music paused.
        var action = (string)((Button)sender).Tag;
        if (action == "pause" && _musicPaused) action = "resume";
        object body = new { };
        if (action == "play")
        {
            if (PlaylistBox.SelectedValue is not string playlistId) { MessageBox.Show(this, "Choose a playlist first.", "PrineRo"); return; }
            body = new { playlistId };
        }
        try
        {
            // Each action answers with the music object, so the player is painted from it.
            using var doc = await _api.PostAsync("api/music/" + action, body);
            PaintMusicPlayer(doc.RootElement);
        }
        catch (Exception error) { ShowError("Music", error); }
    }

    async void SaveMusicSchedules_Click(object sender, RoutedEventArgs e)
    {
        // A cell still being edited is committed first, or its typed value would not be sent.
        MusicSchedulesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var schedules = MusicSchedules.Select(x => new
        {
            id = x.Id, name = x.Name, enabled = x.Enabled, startTime = x.StartTime, stopTime = x.StopTime, days = x.Days(),
            playlistId = x.PlaylistId, volume = x.Volume, computerOutput = x.ComputerOutput, endpointOutput = x.EndpointOutput
        }).ToArray();
        try
        {
            // The grid is refilled from the answer, so it shows what the service stored (and the
            // days as Days() cleaned them).
            using var doc = await _api.PostAsync("api/music/schedules/save", new { schedules });
            FillMusicSchedules(doc.RootElement);
            MusicSchedulesStatusText.Text = $"{MusicSchedules.Count} music schedule(s) saved.";
        }
        catch (Exception error) { ShowError("Save music schedules", error); }
    }
}
