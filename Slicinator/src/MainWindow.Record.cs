using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using ScreenRecording;
using ScreenRecording.Metadata;
using Slicinator.Core;
using Slicinator.Models;
using Slicinator.Services;
using Slicinator.Views;
using DrawingRectangle = System.Drawing.Rectangle;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace Slicinator;

/// <summary>
/// The Record step: what to capture, the recording options and AI settings, recording itself, the
/// saved recording, recent recordings and import.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The live preview shows a few frames a second; more would only load the UI thread.
    /// </summary>
    private const int PreviewFrameIntervalMs = 250;

    private readonly InteractionRecorder _interactionRecorder = new();
    /// <summary>
    /// Ticks every half second, so the mm:ss text never falls more than half a second behind.
    /// </summary>
    private readonly DispatcherTimer _recordingTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly System.Diagnostics.Stopwatch _recordingClock = new();
    private ScreenRecorder? _screenRecorder;
    private bool _countdownRunning;
    private CustomRegionOverlay? _customRegionOverlay;
    private WriteableBitmap? _previewBitmap;
    /// <summary>
    /// Written from the capture thread and read there, through Interlocked.
    /// </summary>
    private long _lastPreviewFrameTicks;
    private bool _savedPreviewPlaying;

    private static string RecordingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        "Slicinator");

    private void InitializeRecordStep()
    {
        CustomRegionTitle.Text = "Custom region";
        CustomRegionSubtitle.Text = "Drag a rectangle on a display";
        AppWindowTitle.Text = "App window";
        AppWindowSubtitle.Text = "Record one window's area";
        foreach (var tile in new[] { CustomRegionTile, AppWindowTile })
        {
            tile.BorderThickness = new Thickness(2);
            tile.CornerRadius = new CornerRadius(8);
            tile.Padding = new Thickness(12);
            tile.Margin = new Thickness(0, 8, 8, 8);
            tile.MinWidth = 180;
            tile.Cursor = Cursors.Hand;
        }

        ClearCustomRegionButton.HorizontalAlignment = HorizontalAlignment.Right;
        ClearCustomRegionButton.VerticalAlignment = VerticalAlignment.Top;
        foreach (var (kind, label) in new[] { (AiNotesProviderKind.None, "None"), (AiNotesProviderKind.OpenAI, "OpenAI"), (AiNotesProviderKind.AzureOpenAI, "Azure OpenAI") })
        {
            AiProviderComboBox.Items.Add(new ComboBoxItem { Content = label, Tag = kind });
        }

        SavedPreviewPlayIcon.Child = new TextBlock { Text = "▶", Foreground = System.Windows.Media.Brushes.White };
        SavedPreviewPauseIcon.Child = new TextBlock { Text = "❚❚", Foreground = System.Windows.Media.Brushes.White };
        SavedPreviewButton.Width = SavedPreviewButton.Height = 56;
        SavedPreviewButton.ToolTip = "Play or pause";
        SavedPreviewSurface.Height = 360;
        SavedPreviewSurface.Cursor = Cursors.Hand;
        SavedPreviewPoster.Stretch = Stretch.Uniform;
        RecordingPreviewBorder.Height = 360;
        RecordingStatusTitle.Text = "Recording";
        RecordingStatusDetail.Text = "Press Stop when you are done.";
        CountdownCaptionText.Text = "Recording starts in";
        CountdownNumberText.FontSize = 64;
        RecordingBadge.HorizontalAlignment = RecordingDisplayLabel.HorizontalAlignment = HorizontalAlignment.Left;
        RecordingBadge.VerticalAlignment = VerticalAlignment.Top;
        RecordingDisplayLabel.VerticalAlignment = VerticalAlignment.Bottom;
        RecordingBadge.Margin = RecordingDisplayLabel.Margin = new Thickness(12);
        RecordingPreviewPlaceholder.HorizontalAlignment = CountdownNumberText.HorizontalAlignment = CountdownCaptionText.HorizontalAlignment = HorizontalAlignment.Center;
        RecordingPreviewPlaceholder.VerticalAlignment = VerticalAlignment.Center;
        _recordingTimer.Tick += (_, _) => RecordingElapsedText.Text = _recordingClock.Elapsed.ToString(@"mm\:ss");

        CaptureCursorCheckBox.IsChecked = _preferences.CaptureCursor;
        CursorSizeNormalRadioButton.IsChecked = _preferences.CursorSize == CursorCaptureSize.Normal;
        CursorSizeLargeRadioButton.IsChecked = _preferences.CursorSize == CursorCaptureSize.Large;
        ClickFlashCheckBox.IsChecked = _preferences.ShowClickFlash;
        CountdownCheckBox.IsChecked = _preferences.EnableCountdown;
        RecordMicrophoneCheckBox.IsChecked = _preferences.RecordMicrophoneAudio;
        // The saved provider must be one of the three kinds added above, or First throws.
        AiProviderComboBox.SelectedItem = AiProviderComboBox.Items.Cast<ComboBoxItem>().First(item => (AiNotesProviderKind)item.Tag == _preferences.AiNotesProvider);
        OpenAiTranscriptionModelTextBox.Text = _preferences.OpenAiTranscriptionModel;
        OpenAiNotesModelTextBox.Text = _preferences.OpenAiNotesModel;
        AzureOpenAiEndpointTextBox.Text = _preferences.AzureOpenAiEndpoint;
        AzureOpenAiTranscriptionDeploymentTextBox.Text = _preferences.AzureOpenAiTranscriptionDeployment;
        AzureOpenAiNotesDeploymentTextBox.Text = _preferences.AzureOpenAiNotesDeployment;
        AzureOpenAiApiVersionTextBox.Text = _preferences.AzureOpenAiApiVersion;
        OpenAiApiKeyBox.Password = ReadSecret(AiNotesService.OpenAiApiKeySecretName);
        AzureOpenAiApiKeyBox.Password = ReadSecret(AiNotesService.AzureOpenAiApiKeySecretName);
        RefreshDisplayTargets();
        RefreshMicrophones();
        RefreshRecentRecordings();
        UpdateOptionPanels();
    }

    private void RefreshTargetsButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshDisplayTargets();
    }

    private void CaptureTargetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing or setting the list from code also raises SelectionChanged. Only a user's pick
        // of a display is saved.
        if (_loadingPreferences || CaptureTargetListBox.SelectedItem is not ListBoxItem { Tag: WinFormsScreen screen })
        {
            return;
        }

        // Picking a display also switches the mode back to Display.
        SavePreferences(_preferences with { InputMode = RecordingInputMode.Display, DisplayName = screen.DeviceName });
        UpdateCaptureModeVisuals();
    }

    private void CustomRegionTile_KeyDown(object sender, KeyEventArgs e)
    {
        ActivateOnKey(e, SelectCustomRegion);
    }

    private void CustomRegionTile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        SelectCustomRegion();
    }

    private void ClearCustomRegionButton_Click(object sender, RoutedEventArgs e)
    {
        SavePreferences(_preferences with { CustomRegion = null, InputMode = RecordingInputMode.Display });
        UpdateCaptureModeVisuals();
    }

    private void AppWindowTile_KeyDown(object sender, KeyEventArgs e)
    {
        ActivateOnKey(e, SelectAppWindowMode);
    }

    private void AppWindowTile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        SelectAppWindowMode();
    }

    private void RefreshWindowTargetsButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshWindowTargets();
    }

    private void WindowTargetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingPreferences || WindowTargetListBox.SelectedItem is not ListBoxItem { Tag: WindowTarget target })
        {
            return;
        }

        SavePreferences(_preferences with { InputMode = RecordingInputMode.AppWindow, WindowDisplayName = target.Title });
        UpdateCaptureModeVisuals();
    }

    private void ClearAppWindowButton_Click(object sender, RoutedEventArgs e)
    {
        SavePreferences(_preferences with { WindowDisplayName = null, InputMode = RecordingInputMode.Display });
        // The selection is cleared in loading mode so SelectionChanged does not save the window
        // again.
        WhileLoading(() => WindowTargetListBox.SelectedItem = null);
        UpdateCaptureModeVisuals();
    }

    private void CaptureCursorCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // The detail options follow the checkbox even while loading. Only the save is guarded.
        CursorDetailOptions.IsEnabled = CaptureCursorCheckBox.IsChecked == true;
        if (!_loadingPreferences)
        {
            SavePreferences(_preferences with { CaptureCursor = CaptureCursorCheckBox.IsChecked == true });
        }
    }

    private void RecordingPreference_Changed(object sender, RoutedEventArgs e)
    {
        // The panels follow the controls even while preferences are loading. Saving is skipped
        // then.
        UpdateOptionPanels();
        if (_loadingPreferences)
        {
            return;
        }

        var microphone = MicrophoneDeviceComboBox.SelectedItem as ComboBoxItem;
        SavePreferences(_preferences with
        {
            CursorSize = CursorSizeLargeRadioButton.IsChecked == true ? CursorCaptureSize.Large : CursorCaptureSize.Normal,
            ShowClickFlash = ClickFlashCheckBox.IsChecked == true,
            EnableCountdown = CountdownCheckBox.IsChecked == true,
            RecordMicrophoneAudio = RecordMicrophoneCheckBox.IsChecked == true,
            MicrophoneDeviceNumber = microphone?.Tag as int? ?? _preferences.MicrophoneDeviceNumber,
            MicrophoneDeviceName = microphone?.Tag is int ? microphone.Content as string : _preferences.MicrophoneDeviceName,
            OpenAiTranscriptionModel = OpenAiTranscriptionModelTextBox.Text.Trim(),
            OpenAiNotesModel = OpenAiNotesModelTextBox.Text.Trim(),
            AzureOpenAiEndpoint = AzureOpenAiEndpointTextBox.Text.Trim(),
            AzureOpenAiTranscriptionDeployment = AzureOpenAiTranscriptionDeploymentTextBox.Text.Trim(),
            AzureOpenAiNotesDeployment = AzureOpenAiNotesDeploymentTextBox.Text.Trim(),
            AzureOpenAiApiVersion = AzureOpenAiApiVersionTextBox.Text.Trim()
        });
    }

    private void AiProvider_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateOptionPanels();
        if (!_loadingPreferences && AiProviderComboBox.SelectedItem is ComboBoxItem { Tag: AiNotesProviderKind provider })
        {
            SavePreferences(_preferences with { AiNotesProvider = provider });
            // An earlier test result no longer applies to the new provider.
            AiProviderStatusText.Text = string.Empty;
        }
    }

    private void AiProviderSecret_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingPreferences || sender is not PasswordBox box)
        {
            return;
        }

        // Any box other than the OpenAI one stores the Azure key.
        var name = box == OpenAiApiKeyBox ? AiNotesService.OpenAiApiKeySecretName : AiNotesService.AzureOpenAiApiKeySecretName;
        try
        {
            _credentialStore.SetSecret(name, box.Password);
        }
        catch (Exception exception)
        {
            SetStatus("The API key could not be stored: " + exception.Message);
        }
    }

    private async void TestAiProviderButton_Click(object sender, RoutedEventArgs e)
    {
        TestAiProviderButton.IsEnabled = false;
        AiProviderStatusText.Text = "Testing…";
        try
        {
            AiProviderStatusText.Text = await _aiNotesService.TestProviderAsync(_preferences);
        }
        catch (Exception exception)
        {
            AiProviderStatusText.Text = exception.Message;
        }
        finally
        {
            TestAiProviderButton.IsEnabled = true;
        }
    }

    private async void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy)
        {
            return;
        }

        var (bounds, label) = ResolveCaptureBounds();
        if (bounds is not { } captureBounds)
        {
            SetStatus(label);
            return;
        }

        Directory.CreateDirectory(RecordingsDirectory);
        // The timestamp uses hyphens in the time part, which gives a valid file name that sorts by
        // time.
        var name = $"Recording {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
        var videoPath = Path.Combine(RecordingsDirectory, name + ".mp4");
        // Narration goes beside the video with the same name and a .wav extension.
        var audioPath = _preferences.RecordMicrophoneAudio ? Path.ChangeExtension(videoPath, ".wav") : null;
        // The region overlay would otherwise be captured into the video.
        HideCustomRegionOverlay();
        PauseSavedPreview();
        _countdownRunning = true;
        RecordingDisplayLabel.Text = label;
        RecordingElapsedText.Text = "00:00";
        RecordingPreviewImage.Source = _previewBitmap = null;
        RecordingPreviewPlaceholder.Visibility = _preferences.EnableCountdown ? Visibility.Visible : Visibility.Collapsed;
        ShowStep(WorkflowStep.Record);
        if (_preferences.EnableCountdown)
        {
            // Counts 3, 2, 1 with one second each, about three seconds before capture.
            for (var count = 3; count > 0; count--)
            {
                CountdownNumberText.Text = count.ToString();
                await Task.Delay(1000);
            }

            RecordingPreviewPlaceholder.Visibility = Visibility.Collapsed;
        }

        _countdownRunning = false;
        // Options are read after the countdown, so they are the latest saved preferences.
        var recorder = new ScreenRecorder(_preferences.ToScreenRecordingOptions());
        try
        {
            // Subscribed before Start so the first frames reach the handler. ShowPreviewFrame
            // drops them until _screenRecorder is set below.
            recorder.FrameCaptured += Recorder_FrameCaptured;
            recorder.Start(captureBounds, videoPath, audioPath);
            // Assigned only after Start succeeds, so a failed start leaves no recorder for Stop to
            // find.
            _screenRecorder = recorder;
            // Interactions are tracked over the same rectangle as the video.
            _interactionRecorder.Start(captureBounds);
        }
        catch (Exception exception)
        {
            // On a failed start the recorder is disposed here, because nothing else holds it.
            recorder.Dispose();
            _screenRecorder = null;
            ShowStep(WorkflowStep.Record);
            SetStatus("Recording could not start: " + exception.Message);
            return;
        }

        // The clock restarts only once capture has begun, so elapsed time excludes the countdown.
        _recordingClock.Restart();
        _recordingTimer.Start();
        UpdateStepBar();
        SetStatus("Recording " + label);
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        if (_screenRecorder is not { } recorder)
        {
            return;
        }

        // Kept disabled until the stop finishes, so a second click cannot stop the same recorder
        // twice.
        StopButton.IsEnabled = false;
        _recordingTimer.Stop();
        // Interaction capture ends before the await, so nothing after Stop is recorded while the
        // video finishes.
        var interactions = _interactionRecorder.Stop();
        SetStatus("Finishing the recording…");
        try
        {
            var result = await recorder.StopAsync();
            // Audio details are saved only when the .wav file really exists.
            var audio = result.AudioPath is { } audioPath && File.Exists(audioPath)
                ? new RecordingAudioResult(audioPath, result.SampleRate, result.Channels, result.AudioDurationMs, result.StartedUtc)
                : null;
            await _metadataService.SaveAsync(new RecordingResult(
                result.VideoPath, interactions, result.Width, result.Height, result.FrameRate, result.StartedUtc, audio));
            // Cleared before opening the result, so late preview frames are dropped.
            _screenRecorder = null;
            await OpenRecordingAsync(result.VideoPath);
            RefreshRecentRecordings();
            SetStatus("Saved " + Path.GetFileName(result.VideoPath));
        }
        catch (Exception exception)
        {
            _screenRecorder = null;
            ShowStep(WorkflowStep.Record);
            SetStatus("The recording could not be saved: " + exception.Message);
        }
        finally
        {
            // Disposed on both paths, after the result or failure is handled.
            recorder.Dispose();
            StopButton.IsEnabled = true;
        }
    }

    private void RecentRecordingsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingPreferences || IsBusy || RecentRecordingsListBox.SelectedItem is not ListBoxItem { Tag: string path })
        {
            return;
        }

        // Cleared so that picking the same recording again opens it again.
        WhileLoading(() => RecentRecordingsListBox.SelectedItem = null);
        // The selection was cleared above, and the open runs without being awaited.
        _ = OpenRecordingAsync(path);
    }

    private void ImportDropTarget_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Copy is shown only for a drop that GetSingleVideo accepts as one video.
        e.Effects = GetDroppedVideo(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void ImportDropTarget_PreviewDrop(object sender, DragEventArgs e)
    {
        if (GetDroppedVideo(e) is { } path && !IsBusy)
        {
            _ = OpenRecordingAsync(path);
        }

        e.Handled = true;
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = VideoFileTypes.DialogFilter, Title = "Import a video" };
        if (!IsBusy && dialog.ShowDialog(this) == true)
        {
            _ = OpenRecordingAsync(dialog.FileName);
        }
    }

    private void SavedPreviewSurface_KeyDown(object sender, KeyEventArgs e)
    {
        ActivateOnKey(e, ToggleSavedPreview);
    }

    private void SavedPreviewSurface_MouseEnter(object sender, MouseEventArgs e)
    {
        UpdateSavedPreviewButton();
    }

    private void SavedPreviewSurface_MouseLeave(object sender, MouseEventArgs e)
    {
        UpdateSavedPreviewButton();
    }

    private void SavedPreviewSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ToggleSavedPreview();
    }

    private void SavedPreviewPlayer_MediaOpened(object sender, RoutedEventArgs e)
    {
        if (SavedPreviewPlayer.NaturalDuration.HasTimeSpan)
        {
            SavedDurationText.Text = DisplayText.Clock(SavedPreviewPlayer.NaturalDuration.TimeSpan);
        }
    }

    private void SavedPreviewPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Stop rewinds to the start, so the next Play begins again behind the poster.
        SavedPreviewPlayer.Stop();
        _savedPreviewPlaying = false;
        SavedPreviewPoster.Visibility = Visibility.Visible;
        UpdateSavedPreviewButton();
    }

    private void SavedPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleSavedPreview();
    }

    private void DiscardButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentVideoPath is not { } videoPath
            || !SlicinatorDialog.Show(this, "Discard recording", $"Delete {Path.GetFileName(videoPath)} with its metadata and narration? This cannot be undone.", "Discard", "Keep"))
        {
            return;
        }

        // Read before ResetToIdle, like videoPath, so the paths are at hand for the deletions.
        var audioPath = _currentDetails?.AudioPath;
        // The player holds the file open until its source is cleared.
        ResetToIdle();
        try
        {
            // A null narration path or a file that no longer exists is skipped. The first failed
            // delete stops the rest.
            foreach (var path in new[] { videoPath, ScreenRecordingMetadataStore.GetMetadataPath(videoPath), audioPath })
            {
                if (path is not null && File.Exists(path))
                {
                    File.Delete(path);
                }
            }

            SetStatus("Recording discarded.");
        }
        catch (Exception exception)
        {
            SetStatus("The recording could not be deleted: " + exception.Message);
        }

        // The list is refreshed whether or not the deletions succeeded.
        RefreshRecentRecordings();
    }

    /// <summary>
    /// Makes a recording or an imported video the current one and shows it in the saved-recording
    /// panel, with a poster frame and its size, length and file size.
    /// </summary>
    private async Task OpenRecordingAsync(string videoPath)
    {
        ResetToIdle();
        _currentVideoPath = videoPath;
        _currentDetails = _metadataService.LoadDetails(videoPath);
        // A recording without saved notes gets an empty array, never null.
        _slideNotes = _currentDetails.SlideNotes ?? Array.Empty<ScreenRecordingSlideNote>();
        SavedVideoNameText.Text = SavedFileTitleText.Text = Path.GetFileName(videoPath);
        SavedDurationText.Text = SavedFileMetaText.Text = string.Empty;
        SavedPreviewPlayer.Source = new Uri(videoPath);
        SavedPreviewPoster.Visibility = Visibility.Visible;
        ShowStep(WorkflowStep.Record);
        UpdateSavedPreviewButton();
        try
        {
            var info = await VideoTools.ProbeAsync(videoPath);
            var posterPath = Path.Combine(GetWorkingDirectory(), "poster.png");
            // The poster is taken at 1 second, or at half the length for shorter videos. A 10 s
            // video uses 1 s, and a 1.5 s video uses 0.75 s.
            await VideoTools.SaveFrameAsync(videoPath, TimeSpan.FromTicks(Math.Min(TimeSpan.TicksPerSecond, info.Duration.Ticks / 2)), posterPath);
            // Another recording may have been opened during the awaits. Only the still-current one
            // gets the details and poster.
            if (_currentVideoPath == videoPath)
            {
                SavedFileMetaText.Text = DisplayText.FileDetails(info.Width, info.Height, info.Duration, new FileInfo(videoPath).Length);
                SavedDurationText.Text = DisplayText.Clock(info.Duration);
                SavedPreviewPoster.Source = LoadImage(posterPath);
            }
        }
        catch (Exception exception)
        {
            SetStatus("The video could not be read: " + exception.Message);
        }
    }

    /// <summary>
    /// Loaded fully into memory so the file stays free to be replaced or deleted.
    /// </summary>
    private static BitmapImage LoadImage(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the pixels during EndInit and then lets the file go. IgnoreImageCache makes
        // a rewritten poster.png at the same path load afresh instead of from the cache.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.UriSource = new Uri(path);
        image.EndInit();
        // Frozen, so the image cannot change and can be used from any thread.
        image.Freeze();
        return image;
    }

    private void WhileLoading(Action action)
    {
        // Restores the earlier value instead of false, so a nested WhileLoading does not end an
        // outer one early.
        var wasLoading = _loadingPreferences;
        _loadingPreferences = true;
        try
        {
            action();
        }
        finally
        {
            _loadingPreferences = wasLoading;
        }
    }

    private string ReadSecret(string name)
    {
        try
        {
            return _credentialStore.GetSecret(name) ?? string.Empty;
        }
        catch (Exception)
        {
            // A key stored by another Windows user cannot be read; the box stays empty.
            return string.Empty;
        }
    }

    private void RefreshDisplayTargets()
    {
        WhileLoading(() =>
        {
            CaptureTargetListBox.Items.Clear();
            var screens = WinFormsScreen.AllScreens;
            for (var index = 0; index < screens.Length; index++)
            {
                CaptureTargetListBox.Items.Add(new ListBoxItem { Content = DisplayLabel(screens[index], index), Tag = screens[index] });
            }
        });
        ShowSelectedDisplay();
    }

    /// <summary>
    /// The saved display shows as selected in Display mode only, so in the other modes clicking
    /// a display raises SelectionChanged and switches back.
    /// </summary>
    private void ShowSelectedDisplay()
    {
        // Compares with GetSelectedScreen, so when the saved display is gone the primary one shows
        // as selected.
        WhileLoading(() => CaptureTargetListBox.SelectedItem = _preferences.InputMode == RecordingInputMode.Display
            ? CaptureTargetListBox.Items.OfType<ListBoxItem>().FirstOrDefault(item => item.Tag is WinFormsScreen screen && screen.DeviceName == GetSelectedScreen().DeviceName)
            : null);
    }

    private static string DisplayLabel(WinFormsScreen screen, int index)
    {
        // Numbers start at 1, e.g. "Display 2 (primary) · " followed by the size.
        return $"Display {index + 1}{(screen.Primary ? " (primary)" : string.Empty)} · {DisplayText.Size(screen.Bounds.Width, screen.Bounds.Height)}";
    }

    /// <summary>
    /// The saved display, or the primary one when it is no longer connected.
    /// </summary>
    private WinFormsScreen GetSelectedScreen()
    {
        // If no screen reports as primary, the first one is used.
        return WinFormsScreen.AllScreens.FirstOrDefault(screen => screen.DeviceName == _preferences.DisplayName)
               ?? WinFormsScreen.PrimaryScreen
               ?? WinFormsScreen.AllScreens[0];
    }

    private void RefreshMicrophones()
    {
        WhileLoading(() =>
        {
            MicrophoneDeviceComboBox.Items.Clear();
            try
            {
                // Devices are tagged with their WaveIn number 0 to DeviceCount-1. The saved choice
                // is matched by number, not by name.
                for (var device = 0; device < WaveIn.DeviceCount; device++)
                {
                    var item = new ComboBoxItem { Content = WaveIn.GetCapabilities(device).ProductName, Tag = device };
                    MicrophoneDeviceComboBox.Items.Add(item);
                    if (device == _preferences.MicrophoneDeviceNumber)
                    {
                        MicrophoneDeviceComboBox.SelectedItem = item;
                    }
                }
            }
            catch (Exception exception)
            {
                SetStatus("Microphones could not be listed: " + exception.Message);
            }

            // A disabled placeholder with no Tag keeps the box from being empty.
            if (MicrophoneDeviceComboBox.Items.Count == 0)
            {
                MicrophoneDeviceComboBox.Items.Add(new ComboBoxItem { Content = "No microphone found", IsEnabled = false });
            }
        });
    }

    private void RefreshWindowTargets()
    {
        WhileLoading(() =>
        {
            WindowTargetListBox.Items.Clear();
            foreach (var target in WindowTargetService.GetVisibleWindows(new WindowInteropHelper(this).Handle))
            {
                var item = new ListBoxItem { Content = target.Title, Tag = target };
                WindowTargetListBox.Items.Add(item);
                if (target.Title == _preferences.WindowDisplayName)
                {
                    WindowTargetListBox.SelectedItem = item;
                }
            }
        });
    }

    /// <summary>
    /// The ten newest recordings in My Videos\Slicinator.
    /// </summary>
    private void RefreshRecentRecordings()
    {
        WhileLoading(() =>
        {
            RecentRecordingsListBox.Items.Clear();
            if (!Directory.Exists(RecordingsDirectory))
            {
                return;
            }

            // Newest first by last write time, at most ten, and only .mp4 files.
            foreach (var file in new DirectoryInfo(RecordingsDirectory).EnumerateFiles("*.mp4").OrderByDescending(file => file.LastWriteTime).Take(10))
            {
                RecentRecordingsListBox.Items.Add(new ListBoxItem { Content = $"{file.Name} · {file.LastWriteTime:g}", Tag = file.FullName });
            }
        });
    }

    private void SelectCustomRegion()
    {
        SavePreferences(_preferences with { InputMode = RecordingInputMode.CustomRegion });
        UpdateCaptureModeVisuals();
        var display = GetSelectedScreen().Bounds;
        // With no saved region, the default is the centred half of the display. On 1920x1080 at
        // 0,0 that is 960x540 at 480,270.
        var region = _preferences.CustomRegion is { } saved
            ? new DrawingRectangle(saved.X, saved.Y, saved.Width, saved.Height)
            : new DrawingRectangle(display.X + (display.Width / 4), display.Y + (display.Height / 4), display.Width / 2, display.Height / 2);
        // The overlay is made once, so RegionChanged is subscribed only once.
        if (_customRegionOverlay is null)
        {
            _customRegionOverlay = new CustomRegionOverlay();
            _customRegionOverlay.RegionChanged += (_, changed) => StoreCustomRegion(changed);
        }

        _customRegionOverlay.ShowRegion(display, region);
        // The default region is saved right away, so recording can start without a drag.
        if (_preferences.CustomRegion is null)
        {
            StoreCustomRegion(region);
        }
    }

    private void StoreCustomRegion(DrawingRectangle region)
    {
        SavePreferences(_preferences with { CustomRegion = new RectanglePreference(region.X, region.Y, region.Width, region.Height) });
        UpdateCaptureModeVisuals();
    }

    private void HideCustomRegionOverlay()
    {
        _customRegionOverlay?.Hide();
    }

    private void SelectAppWindowMode()
    {
        SavePreferences(_preferences with { InputMode = RecordingInputMode.AppWindow });
        RefreshWindowTargets();
        UpdateCaptureModeVisuals();
    }

    /// <summary>
    /// The tiles show which mode is on; each mode's own panels show only in that mode.
    /// </summary>
    private void UpdateCaptureModeVisuals()
    {
        var mode = _preferences.InputMode;
        foreach (var (tile, tileMode) in new[] { (CustomRegionTile, RecordingInputMode.CustomRegion), (AppWindowTile, RecordingInputMode.AppWindow) })
        {
            tile.SetResourceReference(Border.BorderBrushProperty, mode == tileMode ? "Accent" : "BorderSoft");
            tile.SetResourceReference(Border.BackgroundProperty, mode == tileMode ? "SelectedSurface" : "PanelSoft");
        }

        var region = _preferences.CustomRegion;
        CustomRegionInfoBlock.Visibility = mode == RecordingInputMode.CustomRegion ? Visibility.Visible : Visibility.Collapsed;
        ClearCustomRegionButton.Visibility = mode == RecordingInputMode.CustomRegion && region is not null ? Visibility.Visible : Visibility.Collapsed;
        CustomRegionInfoTitle.Text = "Custom region";
        CustomRegionInfoDetail.Text = region is null ? "Drag on the display to choose a region." : $"{DisplayText.Size(region.Width, region.Height)} at {region.X}, {region.Y}";
        AppWindowPanel.Visibility = mode == RecordingInputMode.AppWindow ? Visibility.Visible : Visibility.Collapsed;
        AppWindowInfoBlock.Visibility = mode == RecordingInputMode.AppWindow && _preferences.WindowDisplayName is not null ? Visibility.Visible : Visibility.Collapsed;
        AppWindowInfoTitle.Text = "Recording window";
        AppWindowInfoDetail.Text = _preferences.WindowDisplayName ?? string.Empty;
        ShowSelectedDisplay();
        if (mode != RecordingInputMode.CustomRegion)
        {
            HideCustomRegionOverlay();
        }
    }

    private void UpdateOptionPanels()
    {
        CursorDetailOptions.IsEnabled = CaptureCursorCheckBox.IsChecked == true;
        NarrationSettingsPanel.Visibility = RecordMicrophoneCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        var provider = (AiProviderComboBox.SelectedItem as ComboBoxItem)?.Tag as AiNotesProviderKind?;
        OpenAiSettingsPanel.Visibility = provider == AiNotesProviderKind.OpenAI ? Visibility.Visible : Visibility.Collapsed;
        AzureOpenAiSettingsPanel.Visibility = provider == AiNotesProviderKind.AzureOpenAI ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The screen rectangle to record, or null with the reason when the mode has no target yet.
    /// </summary>
    private (DrawingRectangle? Bounds, string Label) ResolveCaptureBounds()
    {
        switch (_preferences.InputMode)
        {
            case RecordingInputMode.CustomRegion:
                // Width and height are rounded down to even numbers, e.g. 1281 becomes 1280. The
                // label shows the saved, unrounded size.
                return _preferences.CustomRegion is { } region
                    ? (new DrawingRectangle(region.X, region.Y, region.Width & ~1, region.Height & ~1), $"Custom region · {DisplayText.Size(region.Width, region.Height)}")
                    : (null, "Choose a region before recording.");
            case RecordingInputMode.AppWindow:
                // The window is looked up by title at record time. A closed or renamed window
                // gives the "choose" message.
                var target = WindowTargetService.GetVisibleWindows(new WindowInteropHelper(this).Handle)
                    .FirstOrDefault(window => window.Title == _preferences.WindowDisplayName);
                return target is not null && WindowTargetService.GetBounds(target.Handle) is { } bounds
                    ? (bounds, target.Title)
                    : (null, "Choose an open window before recording.");
            default:
                var screen = GetSelectedScreen();
                // The label matches the list entry for the same screen.
                return (screen.Bounds, DisplayLabel(screen, Array.IndexOf(WinFormsScreen.AllScreens, screen)));
        }
    }

    /// <summary>
    /// Runs on the capture thread; only a few frames a second go on to the window.
    /// </summary>
    private void Recorder_FrameCaptured(object? sender, ScreenRecorderFrame frame)
    {
        var now = Environment.TickCount64;
        // This runs on the capture thread. It passes on at most one frame per 250 ms, so a 30 fps
        // capture sends about 4 frames a second. Interlocked reads and writes the 64-bit value
        // whole.
        if (now - Interlocked.Read(ref _lastPreviewFrameTicks) < PreviewFrameIntervalMs)
        {
            return;
        }

        Interlocked.Exchange(ref _lastPreviewFrameTicks, now);
        // BeginInvoke queues the frame without waiting, so the capture thread is not held up by
        // the UI.
        Dispatcher.BeginInvoke(() => ShowPreviewFrame(frame));
    }

    private void ShowPreviewFrame(ScreenRecorderFrame frame)
    {
        // Frames still queued after Stop cleared _screenRecorder are dropped.
        if (_screenRecorder is null)
        {
            return;
        }

        // A new bitmap is made only when the frame size changes. Otherwise the same one is
        // overwritten.
        if (_previewBitmap is null || _previewBitmap.PixelWidth != frame.Width || _previewBitmap.PixelHeight != frame.Height)
        {
            _previewBitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
            RecordingPreviewImage.Source = _previewBitmap;
        }

        // The stride is 4 bytes per Bgra32 pixel, e.g. 1920 pixels wide gives 7680 bytes per row.
        _previewBitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Bgra, frame.Width * 4, 0);
    }

    private static string? GetDroppedVideo(DragEventArgs e)
    {
        return VideoFileTypes.GetSingleVideo(e.Data.GetData(DataFormats.FileDrop) as string[]);
    }

    private void ToggleSavedPreview()
    {
        if (_currentVideoPath is null)
        {
            return;
        }

        if (_savedPreviewPlaying)
        {
            SavedPreviewPlayer.Pause();
        }
        else
        {
            SavedPreviewPoster.Visibility = Visibility.Collapsed;
            SavedPreviewPlayer.Play();
        }

        // Flipped after the player call, so the flag matches what the player is doing.
        _savedPreviewPlaying = !_savedPreviewPlaying;
        UpdateSavedPreviewButton();
    }

    private void PauseSavedPreview()
    {
        if (_savedPreviewPlaying)
        {
            SavedPreviewPlayer.Pause();
            _savedPreviewPlaying = false;
            UpdateSavedPreviewButton();
        }
    }

    /// <summary>
    /// The button shows while paused and on hover, with the icon of what a click will do.
    /// </summary>
    private void UpdateSavedPreviewButton()
    {
        SavedPreviewPlayIcon.Visibility = _savedPreviewPlaying ? Visibility.Collapsed : Visibility.Visible;
        SavedPreviewPauseIcon.Visibility = _savedPreviewPlaying ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the button's space in the layout while playing.
        SavedPreviewButton.Visibility = !_savedPreviewPlaying || SavedPreviewSurface.IsMouseOver ? Visibility.Visible : Visibility.Hidden;
    }
}
