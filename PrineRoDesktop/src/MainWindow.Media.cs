using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NAudio.Wave;

namespace PrineRo.Desktop;

// The media page: choosing a file for UploadMedia_Click, filtering the library, playing an
// announcement and live paging from the microphone.
public partial class MainWindow
{
    void BrowseMedia_Click(object sender, RoutedEventArgs e)
    {
        // WAV and MP3 are decoded by the audio host itself; other formats go to Media Foundation,
        // so they are offered too.
        var dialog = new OpenFileDialog { Title = "Choose audio", Filter = "Audio files (*.mp3;*.wav;*.m4a;*.wma)|*.mp3;*.wav;*.m4a;*.wma|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        _selectedMediaFile = dialog.FileName;
        MediaFileBox.Text = dialog.FileName;
    }

    // The category box and the search box share this handler. The category box's first selection
    // fires inside InitializeComponent, before the search box and MediaLibraryView exist, hence
    // the null checks; the constructor's filter then reads the fields set here.
    void MediaLibraryFilter_Changed(object sender, RoutedEventArgs e)
    {
        _mediaLibraryCategory = (MediaLibraryCategoryBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "music";
        _mediaLibrarySearch = MediaLibrarySearchBox?.Text ?? "";
        MediaLibraryView?.Refresh();
    }

    async void PlayAnnouncement_Click(object sender, RoutedEventArgs e)
    {
        if (AnnouncementBox.SelectedItem is not MediaChoice announcement) { MessageBox.Show("Choose an announcement first.", "PrineRo"); return; }
        // The service plays it once on the Main PA; the desktop only asks.
        try
        {
            using var _ = await _api.PostAsync("api/media/play", new { mediaId = announcement.Id });
            AnnouncementStatusText.Text = "Playing on the Main PA: " + announcement.Name;
        }
        catch (Exception error) { AnnouncementStatusText.Text = "Announcement not played"; ShowError("Play announcement", error); }
    }

    async void StartLivePage_Click(object sender, RoutedEventArgs e)
    {
        if (_livePageSessionId != null) return;
        // Disabled while the service is asked, so a second click cannot open a second session.
        StartLivePageButton.IsEnabled = false;
        try
        {
            using (var doc = await _api.PostAsync("api/paging/start", new { }))
                _livePageSessionId = Text(doc.RootElement, "sessionId");
            // Nav_Click stops only a session it can see; one that arrives after the operator has
            // left the page is stopped here instead, so paging never runs off-screen.
            if (MediaPage.Visibility != Visibility.Visible) { await StopLivePageAsync("operator-left-paging", null); return; }
            var session = _livePageSessionId;
            var seq = 0;
            // 16 kHz, 16-bit mono in 20 ms buffers: the 640-byte chunks the audio host expects.
            var mic = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 20 };
            // NAudio raises DataAvailable on its recording thread. Each chunk is numbered and
            // chained behind the previous send under the lock, so sends never overlap and arrive
            // in the order they were captured.
            mic.DataAvailable += (_, args) =>
            {
                var pcm = Convert.ToBase64String(args.Buffer, 0, args.BytesRecorded);
                lock (_livePageQueueLock)
                {
                    var chunk = new { sessionId = session, seq = ++seq, pcm };
                    _livePageQueue = _livePageQueue.ContinueWith(_ => SendLivePageChunkAsync(session, chunk)).Unwrap();
                }
            };
            _livePageMic = mic;
            mic.StartRecording();
            await RefreshLivePageStatusAsync();
        }
        // A refused start shows why; a session the service opened is closed again when the
        // microphone cannot start.
        catch (Exception error) { await StopLivePageAsync("microphone-failed", "Live page not started: " + error.Message); }
        finally { StartLivePageButton.IsEnabled = true; }
    }

    async Task SendLivePageChunkAsync(string session, object chunk)
    {
        // Chunks still queued when the page is stopped belong to a closed session and are dropped.
        if (_livePageSessionId != session) return;
        try { using var _ = await _api.PostAsync("api/paging/chunk", chunk); }
        catch (Exception error)
        {
            if (_livePageSessionId == session)
                _ = Dispatcher.InvokeAsync(() => LivePageStatusText.Text = "Live page audio not delivered: " + error.Message);
        }
    }

    async void StopLivePage_Click(object sender, RoutedEventArgs e)
    {
        if (_livePageSessionId == null) return;
        await StopLivePageAsync("operator-stopped", "Live page ended.");
    }
}
