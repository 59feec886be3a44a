using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ScreenRecording.Metadata;
using Slicinator.Core;
using Slicinator.Models;
using Slicinator.Services;
using UiPath = System.Windows.Shapes.Path;
using UiEllipse = System.Windows.Shapes.Ellipse;
using Shape = System.Windows.Shapes.Shape;

namespace Slicinator;

/// <summary>
/// Start, chrome, overlays and the step bar. The Record, Edit and Export partial files hold each
/// step's handlers and share the state declared here.
/// </summary>
public partial class MainWindow
{
    private static readonly string[] StepNames = { "Record", "Analyze", "Edit", "Export" };
    private static readonly string[] StepSubtitles = { "Capture your screen", "Find the steps", "Refine the steps", "Share as slides" };

    private readonly RecordingPreferencesService _preferencesService = new();
    private readonly RecordingMetadataService _metadataService = new();
    private readonly ProtectedCredentialStore _credentialStore = new();
    private readonly AiNotesService _aiNotesService;
    private readonly RecordingAnalyzer _analyzer = new();
    private RecordingPreferences _preferences;
    /// <summary>
    /// Set while the constructor fills the controls, so their change events do not save the
    /// preferences back.
    /// </summary>
    private bool _loadingPreferences = true;
    private string? _currentVideoPath;
    private RecordingMetadataDetails? _currentDetails;
    private IReadOnlyList<VideoSegment> _steps = Array.Empty<VideoSegment>();
    private IReadOnlyList<ScreenRecordingSlideNote> _slideNotes = Array.Empty<ScreenRecordingSlideNote>();
    private WorkflowStep _currentStep = WorkflowStep.Record;

    public MainWindow()
    {
        InitializeComponent();
        AppThemeService.Apply(Resources);
        NativeWindowThemeService.ApplyTitleBar(this, AppThemeService.UseLightTheme());
        SetResourceReference(BackgroundProperty, "WindowBackground");
        SetResourceReference(ForegroundProperty, "Ink");
        // WPF's own CheckBox and RadioButton styles take the system text colour, not the window's.
        foreach (var type in new[] { typeof(CheckBox), typeof(RadioButton) })
        {
            var style = new Style(type);
            style.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("Ink")));
            // Keyed by type, so it acts as the implicit style for every CheckBox and RadioButton
            // in the window.
            Resources[type] = style;
        }

        Title = "Slicinator";
        Width = 1280;
        Height = 800;
        // Follows every state change, including double-click on the title bar and system commands.
        StateChanged += (_, _) => BtnMaximizeRestore.Content = WindowState == WindowState.Maximized ? "Restore" : "Maximize";
        TitleBar.SetResourceReference(Border.BackgroundProperty, "TitleBarBackground");
        NewRecordingConfirmOverlay.SetResourceReference(Panel.BackgroundProperty, "ConfirmOverlay");
        AboutOverlay.SetResourceReference(Panel.BackgroundProperty, "DialogOverlay");
        PrepareOverlay(NewRecordingConfirmOverlay, "Start a new recording? This one stays on disk; its steps and export close.");
        PrepareOverlay(AboutOverlay, "Slicinator");
        InitializeStepBar();

        // Assigned here rather than as a field initializer because it needs the credential store
        // field.
        _aiNotesService = new AiNotesService(_credentialStore);
        // Loaded before the step initializers run.
        _preferences = _preferencesService.Load();
        InitializeRecordStep();
        InitializeEditStep();
        InitializeExportStep();
        // Cleared only after all three step initializers have filled their controls, so the change
        // events they raise update _preferences without writing the file.
        _loadingPreferences = false;
        ShowStep(WorkflowStep.Record);
    }

    /// <summary>
    /// Every preference change goes through here, so the file always holds what the controls show.
    /// </summary>
    private void SavePreferences(RecordingPreferences preferences)
    {
        // The field is updated even while loading, so it follows the controls; only the file write
        // is skipped.
        _preferences = preferences;
        if (_loadingPreferences)
        {
            return;
        }

        try
        {
            _preferencesService.Save(preferences);
        }
        catch (Exception exception)
        {
            // A failed write only reports in the status bar; _preferences already holds the new
            // values, so the next successful save writes them.
            SetStatus("Settings could not be saved: " + exception.Message);
        }
    }

    private void SetStatus(string message)
    {
        StatusTextBlock.Text = message;
    }

    /// <summary>
    /// %TEMP%\Slicinator\&lt;video name&gt;: the poster, thumbnails and narration parts of the
    /// current recording.
    /// </summary>
    private string GetWorkingDirectory()
    {
        // Only the file name is used, so C:\a\demo.mp4 and D:\b\demo.mov both map to
        // %TEMP%\Slicinator\demo. With no video open the folder is "recording".
        var directory = Path.Combine(Path.GetTempPath(), "Slicinator", Path.GetFileNameWithoutExtension(_currentVideoPath ?? "recording"));
        // CreateDirectory does nothing when the folder exists, so this is safe to repeat on every
        // call.
        Directory.CreateDirectory(directory);
        return directory;
    }

    private bool IsBusy => _screenRecorder is not null || _countdownRunning || _analysisRunning || _exportRunning;

    private void ShowStep(WorkflowStep step)
    {
        _currentStep = step;
        // The Edit preview keeps playing only while Edit is shown.
        if (step != WorkflowStep.Edit)
        {
            PausePreview();
        }

        // The saved preview and the region overlay belong to Record and are put away when leaving
        // it.
        if (step != WorkflowStep.Record)
        {
            PauseSavedPreview();
            HideCustomRegionOverlay();
        }

        // A running recorder or countdown wins over whether a video exists; otherwise a video path
        // means the Done panel.
        var recordPanel = _screenRecorder is not null || _countdownRunning ? RecordingStatePanel
            : _currentVideoPath is null ? IdleRecordPanel
            : DoneRecordPanel;
        // Every panel is set on each call, so at most one stays visible.
        foreach (var (panel, shown) in new (FrameworkElement, bool)[]
                 {
                     (IdleRecordPanel, step == WorkflowStep.Record && recordPanel == IdleRecordPanel),
                     (RecordingStatePanel, step == WorkflowStep.Record && recordPanel == RecordingStatePanel),
                     (DoneRecordPanel, step == WorkflowStep.Record && recordPanel == DoneRecordPanel),
                     (AnalyzePanel, step == WorkflowStep.Analyze),
                     (EditPointsPanel, step == WorkflowStep.Edit),
                     (ExportPanel, step == WorkflowStep.Export)
                 })
        {
            panel.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        }

        if (step == WorkflowStep.Record && recordPanel == IdleRecordPanel)
        {
            UpdateCaptureModeVisuals();
        }
        else if (step == WorkflowStep.Edit)
        {
            PrepareEditStep();
        }
        else if (step == WorkflowStep.Export)
        {
            PrepareExportStep();
        }

        // Last, because the step states depend on the _currentStep set above.
        UpdateStepBar();
    }

    /// <summary>
    /// Forgets the open recording, its steps, notes and export, and shows the idle Record step.
    /// </summary>
    private void ResetToIdle()
    {
        // Players are paused before their sources are cleared.
        PausePreview();
        PauseSavedPreview();
        PreviewPlayer.Source = null;
        SavedPreviewPlayer.Source = null;
        SavedPreviewPoster.Source = null;
        _currentVideoPath = null;
        _currentDetails = null;
        _steps = Array.Empty<VideoSegment>();
        _slideNotes = Array.Empty<ScreenRecordingSlideNote>();
        ResetExport();
        // With _currentVideoPath now null, ShowStep picks the idle panel unless a recording or
        // countdown is still running.
        ShowStep(WorkflowStep.Record);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes whichever overlay is open before any step shortcut sees the key.
        if (e.Key == Key.Escape && (AboutOverlay.IsVisible || NewRecordingConfirmOverlay.IsVisible))
        {
            AboutOverlay.Visibility = Visibility.Collapsed;
            NewRecordingConfirmOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        // Space and Delete act only in Edit, and never while a text or password box has focus, so
        // typing keeps those keys.
        if (_currentStep != WorkflowStep.Edit || Keyboard.FocusedElement is TextBoxBase or PasswordBox)
        {
            return;
        }

        if (e.Key == Key.Space)
        {
            TogglePreviewPlayback();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            DeleteSelectedSteps();
            e.Handled = true;
        }
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A double click toggles maximize and never starts a drag; DragMove needs the left button
        // still held, which holds inside this handler.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        DragMove();
    }

    private void NewRecordingButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy)
        {
            return;
        }

        // Without a recording there is nothing to lose, so no confirmation is asked.
        if (_currentVideoPath is null)
        {
            ResetToIdle();
            return;
        }

        NewRecordingConfirmOverlay.Visibility = Visibility.Visible;
    }

    private void OverflowMenuButton_Click(object sender, RoutedEventArgs e)
    {
        OverflowMenu.PlacementTarget = OverflowMenuButton;
        OverflowMenu.Placement = PlacementMode.Bottom;
        OverflowMenu.IsOpen = true;
    }

    private void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Fire and forget; the runner handles its own outcome.
        _ = AppUpdateRunner.CheckForUpdatesAsync(this, isUserInitiated: true);
    }

    private void SendFeedbackMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenWithShell(AppLinks.FeedbackUrl);
    }

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AboutVersionText.Text = "Version " + AppUpdateService.DisplayVersion;
        AboutCopyrightText.Text = $"© {DateTime.Now.Year} Slicinator. All rights reserved.";
        AboutOverlay.Visibility = Visibility.Visible;
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeRestore_Click(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void StepContainer_KeyDown(object sender, KeyEventArgs e)
    {
        // First throws unless the sender is one of the four step containers.
        ActivateOnKey(e, () => OpenStep(GetStepContainers().First(pair => pair.Container == sender).Step));
    }

    private void RecordStep_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        OpenStep(WorkflowStep.Record);
    }

    private void AnalyzeStep_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        OpenStep(WorkflowStep.Analyze);
    }

    private void EditStep_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        OpenStep(WorkflowStep.Edit);
    }

    private void ExportStep_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        OpenStep(WorkflowStep.Export);
    }

    private void CancelNewRecordingButton_Click(object sender, RoutedEventArgs e)
    {
        NewRecordingConfirmOverlay.Visibility = Visibility.Collapsed;
    }

    private void ConfirmNewRecordingButton_Click(object sender, RoutedEventArgs e)
    {
        NewRecordingConfirmOverlay.Visibility = Visibility.Collapsed;
        ResetToIdle();
    }

    private void PrivacyButton_Click(object sender, RoutedEventArgs e)
    {
        OpenWithShell(AppLinks.PrivacyUrl);
    }

    private void TermsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenWithShell(AppLinks.TermsUrl);
    }

    private void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        OpenWithShell(AppLinks.LicenseUrl);
    }

    private void CloseAboutButton_Click(object sender, RoutedEventArgs e)
    {
        AboutOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Tiles, cards and panes stand in for buttons, so Enter and Space act on them as a click does.
    /// </summary>
    private static void ActivateOnKey(KeyEventArgs e, Action activate)
    {
        if (e.Key is Key.Enter or Key.Space)
        {
            activate();
            e.Handled = true;
        }
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// Opens a web page, file or folder in the program Windows has for it.
    /// </summary>
    private void OpenWithShell(string target)
    {
        try
        {
            // UseShellExecute must be true for a URL or folder to open in its associated program;
            // without it Process.Start treats the target as an executable.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            // A failure is only reported in the status bar.
            SetStatus($"Could not open {target}: {exception.Message}");
        }
    }

    /// <summary>
    /// An available step opens on click or Enter/Space; Analyze runs the analysis when none has run
    /// for this recording. Nothing changes while a recording, analysis or export is running.
    /// </summary>
    private void OpenStep(WorkflowStep step)
    {
        if (IsBusy || GetStepState(step) == StepState.Disabled)
        {
            return;
        }

        // Steps that are already found open directly, without running the analysis again.
        if (step == WorkflowStep.Analyze && _steps.Count == 0)
        {
            _ = RunAnalysisAsync();
            return;
        }

        ShowStep(step);
    }

    private StepState GetStepState(WorkflowStep step)
    {
        // The state depends on the current step, whether a video is open and whether analysis
        // found any steps.
        return WorkflowSteps.GetState(step, _currentStep, _currentVideoPath is not null, _steps.Count > 0);
    }

    private (WorkflowStep Step, Grid Container)[] GetStepContainers()
    {
        // The order must match the WorkflowStep values, because UpdateStepBar picks a container by
        // indexing this array with (int)step.
        return new[]
        {
            (WorkflowStep.Record, RecordStepContainer),
            (WorkflowStep.Analyze, AnalyzeStepContainer),
            (WorkflowStep.Edit, EditStepContainer),
            (WorkflowStep.Export, ExportStepContainer)
        };
    }

    /// <summary>
    /// Texts, chevron shapes and glyphs that the step bar's states then colour.
    /// </summary>
    private void InitializeStepBar()
    {
        // Coordinates run 0–100 and are stretched to fill the container. Record has a square left
        // edge and a point on the right (96 to 100 at mid height).
        RecordStepShape.Data = Geometry.Parse("M0,0 L96,0 L100,50 L96,100 L0,100 Z");
        // Middle steps also have a notch on the left (4,50) that takes the previous step's point.
        AnalyzeStepShape.Data = EditStepShape.Data = Geometry.Parse("M0,0 L96,0 L100,50 L96,100 L0,100 L4,50 Z");
        // Export has a square right edge, as the last step.
        ExportStepShape.Data = Geometry.Parse("M0,0 L100,0 L100,100 L0,100 L4,50 Z");
        foreach (var shape in new[] { RecordStepShape, AnalyzeStepShape, EditStepShape, ExportStepShape })
        {
            shape.Stretch = Stretch.Fill;
        }

        foreach (var divider in new[] { RecordStepDivider, AnalyzeStepDivider, EditStepDivider })
        {
            // A chevron stroked in the window background colour draws a gap between neighbouring
            // steps.
            divider.Data = Geometry.Parse("M0,0 L10,50 L0,100");
            divider.Stretch = Stretch.Fill;
            divider.Width = 10;
            divider.StrokeThickness = 2;
            divider.HorizontalAlignment = HorizontalAlignment.Right;
            divider.SetResourceReference(Shape.StrokeProperty, "WindowBackground");
        }

        RecordStepIcon.Child = new UiEllipse { Width = 10, Height = 10 };
        AnalyzeStepIconContent.Child = new TextBlock { Text = "◎" };
        EditStepIconText.Text = "✎";
        ExportStepIconPath.Data = Geometry.Parse("M6,0 L6,8 M2,4 L6,8 L10,4 M0,11 L12,11");
        ExportStepIconPath.StrokeThickness = 1.5;
        var titles = new[] { RecordStepTitle, AnalyzeStepTitle, EditStepTitle, ExportStepTitle };
        var subtitles = new[] { RecordStepSubtitle, AnalyzeStepSubtitle, EditStepSubtitle, ExportStepSubtitle };
        // Titles and subtitles are in the same order as StepNames and StepSubtitles.
        for (var index = 0; index < titles.Length; index++)
        {
            titles[index].Text = StepNames[index];
            titles[index].FontWeight = FontWeights.SemiBold;
            subtitles[index].Text = StepSubtitles[index];
            subtitles[index].FontSize = 11;
        }

        foreach (var icon in new[] { RecordStepIcon, AnalyzeStepIcon, EditStepIcon, ExportStepIcon })
        {
            icon.Width = icon.Height = 28;
            icon.CornerRadius = new CornerRadius(14);
            icon.Margin = new Thickness(0, 0, 10, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            if (icon.Child is FrameworkElement glyph)
            {
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                glyph.VerticalAlignment = VerticalAlignment.Center;
                // Keeps the glyph within half of the 28-pixel circle.
                glyph.MaxWidth = glyph.MaxHeight = 14;
            }
        }

        foreach (var (_, container) in GetStepContainers())
        {
            container.Height = 56;
            container.Cursor = Cursors.Hand;
            foreach (var child in container.Children.OfType<StackPanel>())
            {
                child.Margin = new Thickness(20, 0, 12, 0);
                child.VerticalAlignment = VerticalAlignment.Center;
            }
        }

        foreach (var underline in new[] { RecordStepUnderline, AnalyzeStepUnderline, EditStepUnderline, ExportStepUnderline })
        {
            underline.Height = 3;
            underline.VerticalAlignment = VerticalAlignment.Bottom;
        }
    }

    /// <summary>
    /// Colours each step from the theme's Step{State}… brushes by resource reference, so a theme
    /// change recolours them too.
    /// </summary>
    private void UpdateStepBar()
    {
        var parts = new (WorkflowStep Step, UiPath Shape, Border Underline, Border Icon, TextBlock Title, TextBlock Subtitle)[]
        {
            (WorkflowStep.Record, RecordStepShape, RecordStepUnderline, RecordStepIcon, RecordStepTitle, RecordStepSubtitle),
            (WorkflowStep.Analyze, AnalyzeStepShape, AnalyzeStepUnderline, AnalyzeStepIcon, AnalyzeStepTitle, AnalyzeStepSubtitle),
            (WorkflowStep.Edit, EditStepShape, EditStepUnderline, EditStepIcon, EditStepTitle, EditStepSubtitle),
            (WorkflowStep.Export, ExportStepShape, ExportStepUnderline, ExportStepIcon, ExportStepTitle, ExportStepSubtitle)
        };
        foreach (var (step, shape, underline, icon, title, subtitle) in parts)
        {
            var state = GetStepState(step);
            // The resource keys are built from the state name, for example "StepActiveBackground";
            // each key must exist in the theme.
            var prefix = "Step" + state;
            shape.SetResourceReference(Shape.FillProperty, prefix + "Background");
            icon.SetResourceReference(Border.BackgroundProperty, prefix + "IconBackground");
            title.SetResourceReference(TextBlock.ForegroundProperty, prefix + "Title");
            subtitle.SetResourceReference(TextBlock.ForegroundProperty, prefix + "Subtitle");
            // Only the active step gets the accent underline; the others blend into their
            // background.
            underline.SetResourceReference(Border.BackgroundProperty, state == StepState.Active ? "AccentHot" : prefix + "Background");
            SetGlyphBrush(icon.Child, prefix + "IconGlyph");
            var container = GetStepContainers()[(int)step].Container;
            // Disabled steps are dimmed and lose the hand cursor; OpenStep also ignores them.
            container.Opacity = state == StepState.Disabled ? 0.7 : 1;
            container.Cursor = state == StepState.Disabled ? Cursors.Arrow : Cursors.Hand;
        }

        // WorkflowStep values also index StepNames, so a value of 2 reads "Step 3 of 4 · Edit".
        FooterStepText.Text = $"Step {(int)_currentStep + 1} of {StepNames.Length} · {StepNames[(int)_currentStep]}";
    }

    private static void SetGlyphBrush(UIElement? glyph, string resourceKey)
    {
        switch (glyph)
        {
            // Paths are outline glyphs that take a stroke; other shapes take a fill. This case
            // must stay above the general Shape case, or paths would be filled.
            case Shape shape when shape is UiPath:
                shape.SetResourceReference(Shape.StrokeProperty, resourceKey);
                break;
            case Shape shape:
                shape.SetResourceReference(Shape.FillProperty, resourceKey);
                break;
            case TextBlock text:
                text.SetResourceReference(TextBlock.ForegroundProperty, resourceKey);
                break;
            // A Viewbox holds the real glyph, so the brush goes to its child.
            case Viewbox { Child: var child }:
                SetGlyphBrush(child, resourceKey);
                break;
        }
    }

    /// <summary>
    /// Centres an overlay's content on a panel with a short message above its buttons.
    /// </summary>
    private static void PrepareOverlay(Grid overlay, string message)
    {
        // The overlay's first child must be a StackPanel, or this cast throws.
        var content = (StackPanel)overlay.Children[0];
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        content.MinWidth = 360;
        content.SetResourceReference(Panel.BackgroundProperty, "Panel");
        // Margins are set before the message is inserted, so the message keeps its own larger top
        // margin.
        foreach (var child in content.Children.OfType<FrameworkElement>())
        {
            child.Margin = new Thickness(16, 6, 16, 6);
        }

        // Inserted at index 0, so the message sits above the existing buttons.
        content.Children.Insert(0, new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 16, 16, 6), FontWeight = FontWeights.SemiBold });
    }
}
