using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Slicinator.Core;
using Slicinator.Models;
using Slicinator.Views;
using UiLine = System.Windows.Shapes.Line;

namespace Slicinator;

/// <summary>
/// The Analyze and Edit steps: finding the steps, then reviewing them on the preview and timeline.
/// The edit rules themselves live in StepTimeline.
/// </summary>
public partial class MainWindow
{
    private static readonly string[] AnalysisStageNames =
        { "Extract frames", "Measure motion", "Classify interactions", "Build timeline", "Transcribe narration", "Create thumbnails" };

    private const int TranscriptStage = 4;
    private const int ThumbnailStage = 5;

    /// <summary>
    /// A press this close to a step marker, in pixels, drags the marker instead of seeking.
    /// </summary>
    private const double MarkerGrabDistance = 5;

    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly string[] _stageStates = new string[AnalysisStageNames.Length];
    private bool _analysisRunning;
    private bool _previewPlaying;
    private bool _updatingSlider;
    private TimeSpan? _stepPlaybackEnd;
    private int? _draggedMarkerIndex;

    private IReadOnlyList<RecordedInteraction> Interactions => _currentDetails?.Interactions ?? Array.Empty<RecordedInteraction>();

    private TimeSpan PreviewDuration => PreviewPlayer.NaturalDuration.HasTimeSpan
        ? PreviewPlayer.NaturalDuration.TimeSpan
        : _steps.Count > 0 ? _steps[^1].End : TimeSpan.Zero;

    private void InitializeEditStep()
    {
        foreach (var ring in new[] { AnalyzeIconPulseRing, AnalyzeIconPulseRingSecondary })
        {
            ring.Width = ring.Height = 72;
            ring.StrokeThickness = 2;
            ring.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            ring.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Accent");
        }

        AnalyzeStepContent.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        AnalyzeProgressBar.Height = 8;
        AnalyzeProgressBar.Maximum = 100;
        PreviewPlayer.Height = 360;
        // A paused player draws the frame it seeks to only with scrubbing on.
        PreviewPlayer.ScrubbingEnabled = true;
        EmptyPreviewText.Text = "Record or import a video to edit its steps.";
        TimelineMarkersCanvas.Height = 40;
        TimelineMarkersCanvas.ClipToBounds = true;
        TimelineMarkersCanvas.SetResourceReference(Panel.BackgroundProperty, "PanelLift");
        SeekSlider.IsMoveToPointEnabled = true;
        MarkersGrid.SelectionMode = SelectionMode.Extended;
        _previewTimer.Tick += (_, _) => UpdatePlaybackPosition();
    }

    private void AnalyzeButton_Click(object sender, RoutedEventArgs e)
    {
        _ = RunAnalysisAsync();
    }

    private void PreviewPane_KeyDown(object sender, KeyEventArgs e)
    {
        ActivateOnKey(e, TogglePreviewPlayback);
    }

    private void PreviewPane_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        TogglePreviewPlayback();
    }

    private void PreviewPlayer_MediaOpened(object sender, RoutedEventArgs e)
    {
        SeekSlider.Maximum = PreviewDuration.TotalSeconds;
        EmptyPreviewText.Visibility = Visibility.Collapsed;
        RedrawTimeline();
        UpdatePositionTexts(PreviewPlayer.Position);
    }

    private void PreviewPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        PausePreview();
        UpdatePositionTexts(PreviewDuration);
    }

    private void TimelineMarkersCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RedrawTimeline();
    }

    private void TimelineMarkersCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var x = e.GetPosition(TimelineMarkersCanvas).X;
        var marker = Enumerable.Range(1, Math.Max(0, _steps.Count - 1))
            .Where(index => Math.Abs(TimeToX(_steps[index].Start) - x) <= MarkerGrabDistance)
            .Select(index => (int?)index)
            .FirstOrDefault();
        if (marker is null)
        {
            SeekPreview(XToTime(x));
            return;
        }

        _draggedMarkerIndex = marker;
        TimelineMarkersCanvas.CaptureMouse();
    }

    private void TimelineMarkersCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedMarkerIndex is not { } index)
        {
            return;
        }

        var x = Math.Clamp(e.GetPosition(TimelineMarkersCanvas).X, 0, TimelineMarkersCanvas.ActualWidth);
        foreach (var line in TimelineMarkersCanvas.Children.OfType<UiLine>().Where(line => Equals(line.Tag, index)))
        {
            line.X1 = line.X2 = x;
        }
    }

    private void TimelineMarkersCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_draggedMarkerIndex is not { } index)
        {
            return;
        }

        _draggedMarkerIndex = null;
        TimelineMarkersCanvas.ReleaseMouseCapture();
        SetSteps(StepTimeline.MoveBoundary(_steps, index, XToTime(e.GetPosition(TimelineMarkersCanvas).X)), index);
    }

    private void SeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_updatingSlider)
        {
            SeekPreview(TimeSpan.FromSeconds(e.NewValue));
        }
    }

    private void SeekSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        SeekPreview(TimeSpan.FromSeconds(SeekSlider.Value));
    }

    private void PreviousInteractionButton_Click(object sender, RoutedEventArgs e)
    {
        var position = PreviewPlayer.Position - TimeSpan.FromMilliseconds(100);
        var previous = Interactions.Where(interaction => interaction.Time < position).Select(interaction => (TimeSpan?)interaction.Time).LastOrDefault();
        SeekPreview(previous ?? TimeSpan.Zero);
    }

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
    {
        TogglePreviewPlayback();
    }

    private void PlaySelectedStepButton_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedStepIndexes().FirstOrDefault(-1) is var index and >= 0)
        {
            SeekPreview(_steps[index].Start);
            _stepPlaybackEnd = _steps[index].End;
            StartPreview();
        }
    }

    private void NextInteractionButton_Click(object sender, RoutedEventArgs e)
    {
        var position = PreviewPlayer.Position + TimeSpan.FromMilliseconds(100);
        if (Interactions.FirstOrDefault(interaction => interaction.Time > position) is { } next)
        {
            SeekPreview(next.Time);
        }
    }

    private void DeleteSelectedStepsButton_Click(object sender, RoutedEventArgs e)
    {
        DeleteSelectedSteps();
    }

    private void MergeSelectedStepsButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedStepIndexes();
        if (selected.Count >= 2)
        {
            SetSteps(StepTimeline.Merge(_steps, selected[0], selected[^1]), selected[0]);
        }
    }

    private void AddMarkerButton_Click(object sender, RoutedEventArgs e)
    {
        SetSteps(StepTimeline.Split(_steps, PreviewPlayer.Position), null);
    }

    private void RemoveMarkerButton_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedStepIndexes().FirstOrDefault(-1) is var index and >= 1)
        {
            SetSteps(StepTimeline.JoinWithPrevious(_steps, index), index - 1);
        }
    }

    private void MarkersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingPreferences)
        {
            return;
        }

        UpdateSelectionState();
        if (GetSelectedStepIndexes().FirstOrDefault(-1) is var index and >= 0)
        {
            SeekPreview(_steps[index].Start);
        }
    }

    private void GoToExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_steps.Count > 0)
        {
            ShowStep(WorkflowStep.Export);
        }
    }

    /// <summary>
    /// Finds the steps of the current recording, writes AI slide notes when a provider is set up
    /// and the recording has narration, makes thumbnails, then opens Edit. A failure goes back to
    /// the saved recording.
    /// </summary>
    private async Task RunAnalysisAsync()
    {
        if (_currentVideoPath is not { } videoPath || IsBusy)
        {
            return;
        }

        _analysisRunning = true;
        Array.Fill(_stageStates, "pending");
        ShowStep(WorkflowStep.Analyze);
        SetPulse(true);
        try
        {
            var steps = await _analyzer.FindSegmentsAsync(videoPath, Interactions, new Progress<AnalysisStage>(stage => MarkStage((int)stage)));
            MarkStage(TranscriptStage);
            var notes = StepTimeline.MatchNotes(steps, _slideNotes);
            var aiConfigured = _aiNotesService.IsConfigured(_preferences);
            if (aiConfigured && _currentDetails?.AudioPath is { } audioPath)
            {
                var result = await _aiNotesService.GenerateSlideNotesAsync(
                    _preferences, audioPath, steps, GetWorkingDirectory(), new Progress<string>(line => AnalyzeProgressLabel.Text = line));
                await _metadataService.SaveAiNotesAsync(videoPath, result.Transcript, result.SlideNotes);
                notes = result.SlideNotes;
            }
            else
            {
                _stageStates[TranscriptStage] = aiConfigured
                    ? "Skipped: this recording has no narration"
                    : "Skipped: AI notes are not set up";
            }

            MarkStage(ThumbnailStage);
            await _analyzer.CreateThumbnailsAsync(videoPath, steps, Path.Combine(GetWorkingDirectory(), "thumbnails"));
            MarkStage(AnalysisStageNames.Length);
            _steps = steps;
            _slideNotes = notes;
            _analysisRunning = false;
            SetPulse(false);
            ShowStep(WorkflowStep.Edit);
            SetStatus($"Found {DisplayText.Count(steps.Count, "step")}.");
        }
        catch (Exception exception)
        {
            _analysisRunning = false;
            SetPulse(false);
            ShowStep(WorkflowStep.Record);
            SetStatus("Analysis failed: " + exception.Message);
            SlicinatorDialog.ShowMessage(this, "Analysis failed", exception.Message, "OK");
        }
    }

    /// <summary>
    /// Stages before this one are done, this one runs and later ones wait; a skipped stage keeps
    /// its reason.
    /// </summary>
    private void MarkStage(int running)
    {
        for (var index = 0; index < _stageStates.Length; index++)
        {
            if (!_stageStates[index].StartsWith("Skipped", StringComparison.Ordinal))
            {
                _stageStates[index] = index < running ? "done" : index == running ? "running…" : "pending";
            }
        }

        var texts = new[] { AnalyzeStepExtractText, AnalyzeStepMotionText, AnalyzeStepClassifyText, AnalyzeStepTimelineText, AnalyzeStepTranscriptText, AnalyzeStepThumbText };
        for (var index = 0; index < texts.Length; index++)
        {
            texts[index].Text = $"{AnalysisStageNames[index]} · {_stageStates[index]}";
        }

        var percent = Math.Min(100, running * 100 / AnalysisStageNames.Length);
        AnalyzeProgressBar.Value = percent;
        AnalyzePercentText.Text = $"{percent}%";
        AnalyzeProgressLabel.Text = running < AnalysisStageNames.Length ? AnalysisStageNames[running] + "…" : "Done";
    }

    private void SetPulse(bool on)
    {
        foreach (var (transform, to, seconds) in new[]
                 {
                     (AnalyzeStepPulseTransform, 1.06, 0.6),
                     (AnalyzeIconPulseRingTransform, 1.4, 1.2),
                     (AnalyzeIconPulseRingSecondaryTransform, 1.8, 1.6)
                 })
        {
            var animation = on
                ? new DoubleAnimation(1, to, TimeSpan.FromSeconds(seconds)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
                : null;
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }
    }

    /// <summary>
    /// Loads the current video into the preview and lists its steps.
    /// </summary>
    private void PrepareEditStep()
    {
        var source = _currentVideoPath is null ? null : new Uri(_currentVideoPath);
        if (PreviewPlayer.Source != source)
        {
            PreviewPlayer.Source = source;
            // Pause in manual mode opens the file and shows its first frame.
            PreviewPlayer.Pause();
        }

        EmptyPreviewText.Visibility = source is null ? Visibility.Visible : Visibility.Collapsed;
        RefreshStepList(null);
    }

    /// <summary>
    /// Applies an edit from StepTimeline, moving the slide notes with their steps; the same list
    /// back means the edit did not apply.
    /// </summary>
    private void SetSteps(IReadOnlyList<VideoSegment> steps, int? selectIndex)
    {
        if (ReferenceEquals(steps, _steps))
        {
            SetStatus("That change does not fit the steps here.");
            return;
        }

        _slideNotes = StepTimeline.MatchNotes(steps, _slideNotes);
        _steps = steps;
        RefreshStepList(selectIndex);
        UpdateStepBar();
    }

    private void DeleteSelectedSteps()
    {
        var selected = GetSelectedStepIndexes();
        if (selected.Count > 0)
        {
            SetSteps(StepTimeline.Delete(_steps, selected), null);
        }
    }

    private void RefreshStepList(int? selectIndex)
    {
        WhileLoading(() =>
        {
            MarkersGrid.Items.Clear();
            for (var index = 0; index < _steps.Count; index++)
            {
                MarkersGrid.Items.Add(new ListBoxItem { Content = DisplayText.StepLabel(index, _steps[index], Interactions, _slideNotes) });
            }

            if (selectIndex is { } selected && selected < MarkersGrid.Items.Count)
            {
                MarkersGrid.SelectedIndex = selected;
            }
        });
        ExportReadyCountText.Text = DisplayText.Count(_steps.Count, "step") + " ready to export";
        GoToExportButton.IsEnabled = _steps.Count > 0;
        UpdateSelectionState();
        RedrawTimeline();
    }

    private List<int> GetSelectedStepIndexes()
    {
        return MarkersGrid.SelectedItems.Cast<object>().Select(item => MarkersGrid.Items.IndexOf(item)).Where(index => index >= 0).Order().ToList();
    }

    private void UpdateSelectionState()
    {
        var selected = GetSelectedStepIndexes();
        StepSelectionStatusText.Text = selected.Count == 0 ? "No step selected" : DisplayText.Count(selected.Count, "step") + " selected";
        DeleteSelectedStepsButton.IsEnabled = selected.Count > 0;
        MergeSelectedStepsButton.IsEnabled = selected.Count >= 2;
        RemoveMarkerButton.IsEnabled = selected.Count > 0 && selected[0] >= 1;
        PlaySelectedStepButton.IsEnabled = selected.Count > 0;
    }

    /// <summary>
    /// A short tick for each recorded interaction and a full-height marker at each step boundary.
    /// </summary>
    private void RedrawTimeline()
    {
        TimelineMarkersCanvas.Children.Clear();
        if (TimelineMarkersCanvas.ActualWidth <= 0 || PreviewDuration <= TimeSpan.Zero)
        {
            return;
        }

        var height = TimelineMarkersCanvas.ActualHeight;
        foreach (var interaction in Interactions)
        {
            AddTimelineLine(TimeToX(interaction.Time), height * 0.6, height, "MutedInk", 1, null);
        }

        for (var index = 1; index < _steps.Count; index++)
        {
            AddTimelineLine(TimeToX(_steps[index].Start), 0, height, "Accent", 3, index);
        }
    }

    private void AddTimelineLine(double x, double top, double bottom, string brushKey, double thickness, int? markerIndex)
    {
        var line = new UiLine { X1 = x, X2 = x, Y1 = top, Y2 = bottom, StrokeThickness = thickness, Tag = markerIndex };
        line.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, brushKey);
        if (markerIndex is not null)
        {
            line.Cursor = Cursors.SizeWE;
        }

        TimelineMarkersCanvas.Children.Add(line);
    }

    private double TimeToX(TimeSpan time)
    {
        return PreviewDuration <= TimeSpan.Zero ? 0 : time / PreviewDuration * TimelineMarkersCanvas.ActualWidth;
    }

    private TimeSpan XToTime(double x)
    {
        var width = TimelineMarkersCanvas.ActualWidth;
        return width <= 0 ? TimeSpan.Zero : PreviewDuration * Math.Clamp(x / width, 0, 1);
    }

    private void TogglePreviewPlayback()
    {
        if (_previewPlaying)
        {
            PausePreview();
            return;
        }

        _stepPlaybackEnd = null;
        StartPreview();
    }

    private void StartPreview()
    {
        if (PreviewPlayer.Source is null)
        {
            return;
        }

        PreviewPlayer.Play();
        _previewPlaying = true;
        PlayPauseButton.Content = "Pause";
        _previewTimer.Start();
    }

    private void PausePreview()
    {
        if (!_previewPlaying)
        {
            return;
        }

        PreviewPlayer.Pause();
        _previewPlaying = false;
        _stepPlaybackEnd = null;
        PlayPauseButton.Content = "Play";
        _previewTimer.Stop();
        UpdatePlaybackPosition();
    }

    private void SeekPreview(TimeSpan position)
    {
        if (PreviewPlayer.Source is null)
        {
            return;
        }

        PreviewPlayer.Position = position;
        UpdatePlaybackPosition();
    }

    /// <summary>
    /// Moves the slider with playback without seeking back, and stops a step's playback at its end.
    /// </summary>
    private void UpdatePlaybackPosition()
    {
        var position = PreviewPlayer.Position;
        if (_stepPlaybackEnd is { } end && position >= end)
        {
            PausePreview();
            return;
        }

        _updatingSlider = true;
        SeekSlider.Value = position.TotalSeconds;
        _updatingSlider = false;
        UpdatePositionTexts(position);
    }

    private void UpdatePositionTexts(TimeSpan position)
    {
        PositionTextBlock.Text = TransportPositionText.Text = $"{DisplayText.ClockTenths(position)} / {DisplayText.ClockTenths(PreviewDuration)}";
    }
}
