/*
 * Builds the main window's entire interface in code: a borderless window whose DockPanel shell
 * stacks a custom title bar, a four-column step bar and a footer, with a content host filling the
 * rest. The six content panels share one cell of that host, and visibility alone decides which one
 * shows. Two overlays sit in the root grid above the shell. Every named element is kept in an
 * internal field so the class's event handlers can reach it, and InitializeComponent must run
 * before any of them is used. CreateThemeCard and AddChildren are construction helpers, and the
 * order of children in each panel decides both layering and which DockPanel child fills the
 * leftover space.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Slicinator.Core;
using UiMediaElement = System.Windows.Controls.MediaElement;
using UiPoint = System.Windows.Point;
using UiPath = System.Windows.Shapes.Path;
using UiEllipse = System.Windows.Shapes.Ellipse;
using UiImage = System.Windows.Controls.Image;

namespace Slicinator;

public partial class MainWindow : Window
{
    /// <summary>
    /// These fields are only assigned in InitializeComponent and stay null until it has run.
    /// </summary>
    internal Border TitleBar;
    internal Button NewRecordingButton;
    /// <summary>
    /// The menu is attached as this button's ContextMenu, so WPF opens it on right-click by itself.
    /// A left click goes only to OverflowMenuButton_Click.
    /// </summary>
    internal Button OverflowMenuButton;
    internal ContextMenu OverflowMenu;
    /// <summary>
    /// This is the only one of the three overflow menu items kept in a field. The feedback and
    /// About items exist only as locals in InitializeComponent.
    /// </summary>
    internal MenuItem CheckForUpdatesMenuItem;
    internal Button BtnMinimize;
    /// <summary>
    /// One button serves both states. It starts with the content "Maximize".
    /// </summary>
    internal Button BtnMaximizeRestore;
    internal Button BtnWindowClose;

    /// <summary>
    /// The four step containers sit in columns 0 to 3 of a four-column step bar. The export step
    /// has no divider because it is the last one.
    /// </summary>
    internal Grid RecordStepContainer;
    /// <summary>
    /// The shape is added to its container first, so the divider, underline and content all draw
    /// above it. The other three steps follow the same order.
    /// </summary>
    internal UiPath RecordStepShape;
    internal UiPath RecordStepDivider;
    internal Border RecordStepUnderline;
    internal Border RecordStepIcon;
    internal TextBlock RecordStepTitle;
    internal TextBlock RecordStepSubtitle;

    internal Grid AnalyzeStepContainer;
    internal UiPath AnalyzeStepShape;
    internal UiPath AnalyzeStepDivider;
    internal Border AnalyzeStepUnderline;
    internal StackPanel AnalyzeStepContent;
    /// <summary>
    /// The pulse scale is a RenderTransform on the content, not a LayoutTransform, so animating it
    /// does not re-measure the step bar.
    /// </summary>
    internal ScaleTransform AnalyzeStepPulseTransform;
    internal Border AnalyzeStepIcon;
    /// <summary>
    /// The Viewbox scales whatever it holds to fit the icon border. The edit step instead uses a
    /// TextBlock as its icon, and the export step uses a path.
    /// </summary>
    internal Viewbox AnalyzeStepIconContent;
    internal TextBlock AnalyzeStepTitle;
    internal TextBlock AnalyzeStepSubtitle;

    internal Grid EditStepContainer;
    internal UiPath EditStepShape;
    internal UiPath EditStepDivider;
    internal Border EditStepUnderline;
    internal Border EditStepIcon;
    internal TextBlock EditStepIconText;
    internal TextBlock EditStepTitle;
    internal TextBlock EditStepSubtitle;

    internal Grid ExportStepContainer;
    internal UiPath ExportStepShape;
    internal Border ExportStepUnderline;
    internal Border ExportStepIcon;
    internal UiPath ExportStepIconPath;
    internal TextBlock ExportStepTitle;
    internal TextBlock ExportStepSubtitle;

    /// <summary>
    /// IdleRecordPanel, AnalyzePanel, EditPointsPanel, ExportPanel, RecordingStatePanel and
    /// DoneRecordPanel share one cell of contentHost. Only IdleRecordPanel starts visible, and the
    /// rest start collapsed, so the record step shows first.
    /// </summary>
    internal Grid IdleRecordPanel;
    internal Button RefreshTargetsButton;
    internal ListBox CaptureTargetListBox;
    internal Border CustomRegionTile;
    /// <summary>
    /// The clear button shares a Grid cell with the tile's text stack. Because the text stack is
    /// added after it, the text stack draws above the button.
    /// </summary>
    internal Button ClearCustomRegionButton;
    internal Border CustomRegionIconSurface;
    internal UiPath CustomRegionIconPath;
    internal TextBlock CustomRegionTitle;
    internal TextBlock CustomRegionSubtitle;
    internal Border AppWindowTile;
    internal Border AppWindowIconSurface;
    internal UiPath AppWindowIconPath;
    internal TextBlock AppWindowTitle;
    internal TextBlock AppWindowSubtitle;
    internal Border CustomRegionInfoBlock;
    internal TextBlock CustomRegionInfoTitle;
    internal TextBlock CustomRegionInfoDetail;
    internal Border AppWindowPanel;
    internal Button RefreshWindowTargetsButton;
    internal ListBox WindowTargetListBox;
    /// <summary>
    /// The clear button for the app window lives inside this block and is held only as a local.
    /// </summary>
    internal Border AppWindowInfoBlock;
    internal TextBlock AppWindowInfoTitle;
    internal TextBlock AppWindowInfoDetail;
    /// <summary>
    /// Checked and Unchecked both go to this box's own handler. The other recording options share
    /// RecordingPreference_Changed.
    /// </summary>
    internal CheckBox CaptureCursorCheckBox;
    internal Grid CursorDetailOptions;
    /// <summary>
    /// The two cursor-size radio buttons have no GroupName. They still exclude each other because
    /// WPF groups radio buttons that share a parent, here cursorDetailContent. Only Checked is
    /// hooked, so a switch raises the handler once.
    /// </summary>
    internal RadioButton CursorSizeNormalRadioButton;
    internal RadioButton CursorSizeLargeRadioButton;
    internal CheckBox ClickFlashCheckBox;
    internal CheckBox CountdownCheckBox;
    internal CheckBox RecordMicrophoneCheckBox;
    /// <summary>
    /// This panel holds the microphone and provider pickers, both provider settings panels, the
    /// test button and its status text.
    /// </summary>
    internal StackPanel NarrationSettingsPanel;
    internal ComboBox MicrophoneDeviceComboBox;
    internal ComboBox AiProviderComboBox;
    internal StackPanel OpenAiSettingsPanel;
    /// <summary>
    /// Both API key boxes raise AiProviderSecret_Changed on PasswordChanged. The plain text fields
    /// raise RecordingPreference_Changed instead.
    /// </summary>
    internal PasswordBox OpenAiApiKeyBox;
    internal TextBox OpenAiTranscriptionModelTextBox;
    internal TextBox OpenAiNotesModelTextBox;
    internal StackPanel AzureOpenAiSettingsPanel;
    internal TextBox AzureOpenAiEndpointTextBox;
    internal PasswordBox AzureOpenAiApiKeyBox;
    internal TextBox AzureOpenAiTranscriptionDeploymentTextBox;
    internal TextBox AzureOpenAiNotesDeploymentTextBox;
    internal TextBox AzureOpenAiApiVersionTextBox;
    internal Button TestAiProviderButton;
    internal TextBlock AiProviderStatusText;
    internal Button RecordButton;
    internal ListBox RecentRecordingsListBox;
    /// <summary>
    /// PreviewDragEnter and PreviewDragOver share one handler, so the drop effect is decided the
    /// same way on entry and while moving.
    /// </summary>
    internal Border ImportDropTarget;
    /// <summary>
    /// ImportButton is the drop target's only child, so drops on the button land on
    /// ImportDropTarget.
    /// </summary>
    internal Button ImportButton;

    internal Grid AnalyzePanel;
    internal UiEllipse AnalyzeIconPulseRing;
    /// <summary>
    /// Each ring has its own ScaleTransform, so the two rings can be scaled independently. The
    /// secondary ring is added later and draws over the first.
    /// </summary>
    internal ScaleTransform AnalyzeIconPulseRingTransform;
    internal UiEllipse AnalyzeIconPulseRingSecondary;
    internal ScaleTransform AnalyzeIconPulseRingSecondaryTransform;
    internal TextBlock AnalyzeProgressLabel;
    internal TextBlock AnalyzePercentText;
    internal ProgressBar AnalyzeProgressBar;
    /// <summary>
    /// The six analysis step texts appear in this order below the progress bar: extract, motion,
    /// classify, timeline, transcript, thumbnail.
    /// </summary>
    internal TextBlock AnalyzeStepExtractText;
    internal TextBlock AnalyzeStepMotionText;
    internal TextBlock AnalyzeStepClassifyText;
    internal TextBlock AnalyzeStepTimelineText;
    internal TextBlock AnalyzeStepTranscriptText;
    internal TextBlock AnalyzeStepThumbText;

    internal Grid EditPointsPanel;
    /// <summary>
    /// LoadedBehavior is Manual here and on SavedPreviewPlayer, so playback starts and stops only
    /// through explicit Play, Pause and Stop calls.
    /// </summary>
    internal UiMediaElement PreviewPlayer;
    /// <summary>
    /// These two texts share one cell with PreviewPlayer. Being added after it, they draw over the
    /// video.
    /// </summary>
    internal TextBlock EmptyPreviewText;
    internal TextBlock PositionTextBlock;
    /// <summary>
    /// The down, move and up mouse handlers together allow dragging on the canvas. SizeChanged lets
    /// marker positions follow the canvas width.
    /// </summary>
    internal Canvas TimelineMarkersCanvas;
    /// <summary>
    /// PreviewMouseLeftButtonUp is a tunneling event, so it reaches this handler before the
    /// slider's own parts process the release.
    /// </summary>
    internal Slider SeekSlider;
    internal Button PreviousInteractionButton;
    internal Button PlayPauseButton;
    internal Button PlaySelectedStepButton;
    internal Button NextInteractionButton;
    internal TextBlock TransportPositionText;
    internal TextBlock StepSelectionStatusText;
    internal Button DeleteSelectedStepsButton;
    internal Button MergeSelectedStepsButton;
    internal Button AddMarkerButton;
    internal Button RemoveMarkerButton;
    /// <summary>
    /// AnalyzeRecordingButton on the done panel shares AnalyzeButton_Click with this button.
    /// </summary>
    internal Button AnalyzeButton;
    /// <summary>
    /// MarkersGrid is added last to editRight. A DockPanel fills its remaining space with the last
    /// child, so the list gets whatever the docked action bar and footer leave. For the same reason
    /// the footer is added to the shell before contentHost.
    /// </summary>
    internal ListBox MarkersGrid;
    internal TextBlock ExportReadyCountText;
    internal Button GoToExportButton;

    internal Grid ExportPanel;
    /// <summary>
    /// Each theme card and its preview come from CreateThemeCard, with the preview returned through
    /// the out argument.
    /// </summary>
    internal Border DarkThemeCard;
    internal Border DarkThemePreview;
    internal Border LightThemeCard;
    internal Border LightThemePreview;
    internal Border CustomThemeCard;
    internal Border CustomThemePreview;
    internal Border CustomBackgroundColorPanel;
    internal WrapPanel CustomBackgroundSwatchPanel;
    internal Button CustomBackgroundColorPickerButton;
    internal Border SelectedCustomBackgroundColorSwatch;
    internal TextBlock SelectedCustomBackgroundColorText;
    /// <summary>
    /// The format picker and both export checkboxes all raise ExportPreference_Changed.
    /// </summary>
    internal ComboBox ExportMediaFormatComboBox;
    internal CheckBox ExportAutoplayCheckBox;
    internal CheckBox ExportDoneIndicatorCheckBox;
    internal Button ExportButton;
    /// <summary>
    /// ExportingButton starts collapsed and sits next to ExportButton in the same settings column.
    /// ExportCompletePanel also starts collapsed.
    /// </summary>
    internal Button ExportingButton;
    /// <summary>
    /// Besides the path text, this panel holds "Open export" and "Export again" buttons that are
    /// kept only as locals.
    /// </summary>
    internal Grid ExportCompletePanel;
    internal TextBlock ExportCompletePathText;
    /// <summary>
    /// This list is the last child of a DockPanel whose settings column docks left, so it fills the
    /// remaining width.
    /// </summary>
    internal ListBox ExportSlidePreviewListBox;

    internal Grid RecordingStatePanel;
    internal Border RecordingPreviewBorder;
    internal UiImage RecordingPreviewImage;
    /// <summary>
    /// The badge wraps RecordingElapsedText. The badge and RecordingDisplayLabel sit in the same
    /// cell, above the preview image.
    /// </summary>
    internal Border RecordingBadge;
    internal TextBlock RecordingElapsedText;
    internal TextBlock RecordingDisplayLabel;
    internal Grid RecordingPreviewPlaceholder;
    internal TextBlock CountdownNumberText;
    internal TextBlock CountdownCaptionText;
    internal TextBlock RecordingStatusTitle;
    internal TextBlock RecordingStatusDetail;
    internal Button StopButton;

    internal Grid DoneRecordPanel;
    internal Border SavedPreviewSurface;
    internal UiMediaElement SavedPreviewPlayer;
    /// <summary>
    /// The poster is added after SavedPreviewPlayer, so it covers the video until something hides
    /// it.
    /// </summary>
    internal UiImage SavedPreviewPoster;
    internal Button SavedPreviewButton;
    /// <summary>
    /// The play and pause icons share one cell inside SavedPreviewButton. Presumably only one of
    /// them is meant to be visible at a time.
    /// </summary>
    internal Viewbox SavedPreviewPlayIcon;
    internal Viewbox SavedPreviewPauseIcon;
    internal StackPanel SavedPreviewCaptionPanel;
    internal TextBlock SavedVideoNameText;
    internal TextBlock SavedDurationText;
    internal TextBlock SavedFileTitleText;
    internal TextBlock SavedFileMetaText;
    internal Button DiscardButton;
    internal Button AnalyzeRecordingButton;

    /// <summary>
    /// FooterStepText docks right and is added first, so this status text, as the last child, fills
    /// the rest of the footer.
    /// </summary>
    internal TextBlock StatusTextBlock;
    internal TextBlock FooterStepText;

    /// <summary>
    /// Both overlays are added to rootGrid after the shell, so when made visible they draw over
    /// every panel. They start collapsed.
    /// </summary>
    internal Grid NewRecordingConfirmOverlay;
    /// <summary>
    /// AboutOverlay is added after NewRecordingConfirmOverlay, so if both are visible, About draws
    /// on top.
    /// </summary>
    internal Grid AboutOverlay;
    internal TextBlock AboutVersionText;
    internal TextBlock AboutCopyrightText;

    /// <summary>
    /// The picker button is appended after these swatches, so in CustomBackgroundSwatchPanel
    /// indices 0 to 7 are swatches and index 8 is the picker.
    /// </summary>
    private const int CustomBackgroundSwatchCount = 8;

    /// <summary>
    /// Builds the whole visual tree in code and wires every handler. With WindowStyle.None the
    /// system caption is gone, so TitleBar and its buttons handle dragging, minimize, maximize and
    /// close. PreviewKeyDown is hooked on the window so shortcuts are seen before any focused child
    /// gets the key.
    /// </summary>
    public void InitializeComponent()
    {
        WindowStyle = WindowStyle.None;
        PreviewKeyDown += Window_PreviewKeyDown;

        var rootGrid = new Grid();
        var shell = new DockPanel();
        rootGrid.Children.Add(shell);

        // Title bar
        TitleBar = new Border();
        TitleBar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;
        var titleBarButtons = new StackPanel { Orientation = Orientation.Horizontal };
        TitleBar.Child = titleBarButtons;

        NewRecordingButton = new Button { Content = "New recording" };
        NewRecordingButton.Click += NewRecordingButton_Click;

        OverflowMenuButton = new Button { Content = "More" };
        OverflowMenuButton.Click += OverflowMenuButton_Click;
        OverflowMenu = new ContextMenu();
        CheckForUpdatesMenuItem = new MenuItem { Header = "Check for updates" };
        CheckForUpdatesMenuItem.Click += CheckForUpdatesMenuItem_Click;
        var sendFeedbackMenuItem = new MenuItem { Header = "Send feedback" };
        sendFeedbackMenuItem.Click += SendFeedbackMenuItem_Click;
        var aboutMenuItem = new MenuItem { Header = "About Slicinator" };
        aboutMenuItem.Click += AboutMenuItem_Click;
        OverflowMenu.Items.Add(CheckForUpdatesMenuItem);
        OverflowMenu.Items.Add(sendFeedbackMenuItem);
        OverflowMenu.Items.Add(aboutMenuItem);
        OverflowMenuButton.ContextMenu = OverflowMenu;

        BtnMinimize = new Button { Content = "Minimize" };
        BtnMinimize.Click += Minimize_Click;
        BtnMaximizeRestore = new Button { Content = "Maximize" };
        BtnMaximizeRestore.Click += MaximizeRestore_Click;
        BtnWindowClose = new Button { Content = "Close" };
        BtnWindowClose.Click += Close_Click;

        AddChildren(titleBarButtons, NewRecordingButton, OverflowMenuButton, BtnMinimize, BtnMaximizeRestore, BtnWindowClose);
        DockPanel.SetDock(TitleBar, Dock.Top);
        shell.Children.Add(TitleBar);

        // Step bar
        var stepBar = new Grid();
        for (int i = 0; i < 4; i++)
        {
            stepBar.ColumnDefinitions.Add(new ColumnDefinition());
        }

        RecordStepContainer = new Grid { Focusable = true };
        RecordStepContainer.KeyDown += StepContainer_KeyDown;
        RecordStepContainer.MouseLeftButtonUp += RecordStep_MouseLeftButtonUp;
        RecordStepShape = new UiPath();
        RecordStepDivider = new UiPath();
        RecordStepUnderline = new Border();
        RecordStepIcon = new Border();
        RecordStepTitle = new TextBlock();
        RecordStepSubtitle = new TextBlock();
        var recordStepText = new StackPanel();
        AddChildren(recordStepText, RecordStepTitle, RecordStepSubtitle);
        var recordStepContent = new StackPanel { Orientation = Orientation.Horizontal };
        AddChildren(recordStepContent, RecordStepIcon, recordStepText);
        AddChildren(RecordStepContainer, RecordStepShape, RecordStepDivider, RecordStepUnderline, recordStepContent);

        AnalyzeStepContainer = new Grid { Focusable = true };
        AnalyzeStepContainer.KeyDown += StepContainer_KeyDown;
        AnalyzeStepContainer.MouseLeftButtonUp += AnalyzeStep_MouseLeftButtonUp;
        AnalyzeStepShape = new UiPath();
        AnalyzeStepDivider = new UiPath();
        AnalyzeStepUnderline = new Border();
        AnalyzeStepContent = new StackPanel { Orientation = Orientation.Horizontal };
        AnalyzeStepPulseTransform = new ScaleTransform();
        AnalyzeStepContent.RenderTransform = AnalyzeStepPulseTransform;
        AnalyzeStepIcon = new Border();
        AnalyzeStepIconContent = new Viewbox();
        AnalyzeStepIcon.Child = AnalyzeStepIconContent;
        AnalyzeStepTitle = new TextBlock();
        AnalyzeStepSubtitle = new TextBlock();
        var analyzeStepText = new StackPanel();
        AddChildren(analyzeStepText, AnalyzeStepTitle, AnalyzeStepSubtitle);
        AddChildren(AnalyzeStepContent, AnalyzeStepIcon, analyzeStepText);
        AddChildren(AnalyzeStepContainer, AnalyzeStepShape, AnalyzeStepDivider, AnalyzeStepUnderline, AnalyzeStepContent);

        EditStepContainer = new Grid { Focusable = true };
        EditStepContainer.KeyDown += StepContainer_KeyDown;
        EditStepContainer.MouseLeftButtonUp += EditStep_MouseLeftButtonUp;
        EditStepShape = new UiPath();
        EditStepDivider = new UiPath();
        EditStepUnderline = new Border();
        EditStepIcon = new Border();
        EditStepIconText = new TextBlock();
        EditStepIcon.Child = EditStepIconText;
        EditStepTitle = new TextBlock();
        EditStepSubtitle = new TextBlock();
        var editStepText = new StackPanel();
        AddChildren(editStepText, EditStepTitle, EditStepSubtitle);
        var editStepContent = new StackPanel { Orientation = Orientation.Horizontal };
        AddChildren(editStepContent, EditStepIcon, editStepText);
        AddChildren(EditStepContainer, EditStepShape, EditStepDivider, EditStepUnderline, editStepContent);

        ExportStepContainer = new Grid { Focusable = true };
        ExportStepContainer.KeyDown += StepContainer_KeyDown;
        ExportStepContainer.MouseLeftButtonUp += ExportStep_MouseLeftButtonUp;
        ExportStepShape = new UiPath();
        ExportStepUnderline = new Border();
        ExportStepIcon = new Border();
        ExportStepIconPath = new UiPath();
        ExportStepIcon.Child = ExportStepIconPath;
        ExportStepTitle = new TextBlock();
        ExportStepSubtitle = new TextBlock();
        var exportStepText = new StackPanel();
        AddChildren(exportStepText, ExportStepTitle, ExportStepSubtitle);
        var exportStepContent = new StackPanel { Orientation = Orientation.Horizontal };
        AddChildren(exportStepContent, ExportStepIcon, exportStepText);
        AddChildren(ExportStepContainer, ExportStepShape, ExportStepUnderline, exportStepContent);

        Grid.SetColumn(RecordStepContainer, 0);
        Grid.SetColumn(AnalyzeStepContainer, 1);
        Grid.SetColumn(EditStepContainer, 2);
        Grid.SetColumn(ExportStepContainer, 3);
        AddChildren(stepBar, RecordStepContainer, AnalyzeStepContainer, EditStepContainer, ExportStepContainer);
        DockPanel.SetDock(stepBar, Dock.Top);
        shell.Children.Add(stepBar);

        // Footer
        var footer = new DockPanel();
        StatusTextBlock = new TextBlock();
        FooterStepText = new TextBlock();
        DockPanel.SetDock(FooterStepText, Dock.Right);
        footer.Children.Add(FooterStepText);
        footer.Children.Add(StatusTextBlock);
        DockPanel.SetDock(footer, Dock.Bottom);

        var contentHost = new Grid();

        // Record: idle
        IdleRecordPanel = new Grid();
        var idleContent = new StackPanel();
        IdleRecordPanel.Children.Add(new ScrollViewer { Content = idleContent });

        RefreshTargetsButton = new Button { Content = "Refresh displays" };
        RefreshTargetsButton.Click += RefreshTargetsButton_Click;
        CaptureTargetListBox = new ListBox();
        CaptureTargetListBox.SelectionChanged += CaptureTargetListBox_SelectionChanged;

        CustomRegionTile = new Border { Focusable = true };
        CustomRegionTile.KeyDown += CustomRegionTile_KeyDown;
        CustomRegionTile.MouseLeftButtonUp += CustomRegionTile_MouseLeftButtonUp;
        ClearCustomRegionButton = new Button { Content = "Clear region" };
        ClearCustomRegionButton.Click += ClearCustomRegionButton_Click;
        CustomRegionIconSurface = new Border();
        CustomRegionIconPath = new UiPath();
        CustomRegionIconSurface.Child = CustomRegionIconPath;
        CustomRegionTitle = new TextBlock();
        CustomRegionSubtitle = new TextBlock();
        var customRegionTileContent = new Grid();
        var customRegionTileText = new StackPanel();
        AddChildren(customRegionTileText, CustomRegionIconSurface, CustomRegionTitle, CustomRegionSubtitle);
        AddChildren(customRegionTileContent, ClearCustomRegionButton, customRegionTileText);
        CustomRegionTile.Child = customRegionTileContent;

        AppWindowTile = new Border { Focusable = true };
        AppWindowTile.KeyDown += AppWindowTile_KeyDown;
        AppWindowTile.MouseLeftButtonUp += AppWindowTile_MouseLeftButtonUp;
        AppWindowIconSurface = new Border();
        AppWindowIconPath = new UiPath();
        AppWindowIconSurface.Child = AppWindowIconPath;
        AppWindowTitle = new TextBlock();
        AppWindowSubtitle = new TextBlock();
        var appWindowTileContent = new StackPanel();
        AddChildren(appWindowTileContent, AppWindowIconSurface, AppWindowTitle, AppWindowSubtitle);
        AppWindowTile.Child = appWindowTileContent;

        var targetTiles = new StackPanel { Orientation = Orientation.Horizontal };
        AddChildren(targetTiles, CustomRegionTile, AppWindowTile);

        CustomRegionInfoBlock = new Border();
        CustomRegionInfoTitle = new TextBlock();
        CustomRegionInfoDetail = new TextBlock();
        var customRegionInfoContent = new StackPanel();
        AddChildren(customRegionInfoContent, CustomRegionInfoTitle, CustomRegionInfoDetail);
        CustomRegionInfoBlock.Child = customRegionInfoContent;

        AppWindowPanel = new Border();
        RefreshWindowTargetsButton = new Button { Content = "Refresh windows" };
        RefreshWindowTargetsButton.Click += RefreshWindowTargetsButton_Click;
        WindowTargetListBox = new ListBox();
        WindowTargetListBox.SelectionChanged += WindowTargetListBox_SelectionChanged;
        var appWindowPanelContent = new StackPanel();
        AddChildren(appWindowPanelContent, RefreshWindowTargetsButton, WindowTargetListBox);
        AppWindowPanel.Child = appWindowPanelContent;

        AppWindowInfoBlock = new Border();
        AppWindowInfoTitle = new TextBlock();
        AppWindowInfoDetail = new TextBlock();
        var clearAppWindowButton = new Button { Content = "Clear window" };
        clearAppWindowButton.Click += ClearAppWindowButton_Click;
        var appWindowInfoContent = new StackPanel();
        AddChildren(appWindowInfoContent, AppWindowInfoTitle, AppWindowInfoDetail, clearAppWindowButton);
        AppWindowInfoBlock.Child = appWindowInfoContent;

        CaptureCursorCheckBox = new CheckBox { Content = "Capture cursor" };
        CaptureCursorCheckBox.Checked += CaptureCursorCheckBox_Changed;
        CaptureCursorCheckBox.Unchecked += CaptureCursorCheckBox_Changed;

        CursorDetailOptions = new Grid();
        CursorSizeNormalRadioButton = new RadioButton { Content = "Normal cursor" };
        CursorSizeNormalRadioButton.Checked += RecordingPreference_Changed;
        CursorSizeLargeRadioButton = new RadioButton { Content = "Large cursor" };
        CursorSizeLargeRadioButton.Checked += RecordingPreference_Changed;
        ClickFlashCheckBox = new CheckBox { Content = "Show click flash" };
        ClickFlashCheckBox.Checked += RecordingPreference_Changed;
        ClickFlashCheckBox.Unchecked += RecordingPreference_Changed;
        var cursorDetailContent = new StackPanel();
        AddChildren(cursorDetailContent, CursorSizeNormalRadioButton, CursorSizeLargeRadioButton, ClickFlashCheckBox);
        CursorDetailOptions.Children.Add(cursorDetailContent);

        CountdownCheckBox = new CheckBox { Content = "Count down before recording" };
        CountdownCheckBox.Checked += RecordingPreference_Changed;
        CountdownCheckBox.Unchecked += RecordingPreference_Changed;
        RecordMicrophoneCheckBox = new CheckBox { Content = "Record microphone narration" };
        RecordMicrophoneCheckBox.Checked += RecordingPreference_Changed;
        RecordMicrophoneCheckBox.Unchecked += RecordingPreference_Changed;

        NarrationSettingsPanel = new StackPanel();
        MicrophoneDeviceComboBox = new ComboBox();
        MicrophoneDeviceComboBox.SelectionChanged += RecordingPreference_Changed;
        AiProviderComboBox = new ComboBox();
        AiProviderComboBox.SelectionChanged += AiProvider_Changed;

        OpenAiSettingsPanel = new StackPanel();
        OpenAiApiKeyBox = new PasswordBox();
        OpenAiApiKeyBox.PasswordChanged += AiProviderSecret_Changed;
        OpenAiTranscriptionModelTextBox = new TextBox();
        OpenAiTranscriptionModelTextBox.TextChanged += RecordingPreference_Changed;
        OpenAiNotesModelTextBox = new TextBox();
        OpenAiNotesModelTextBox.TextChanged += RecordingPreference_Changed;
        AddChildren(OpenAiSettingsPanel, OpenAiApiKeyBox, OpenAiTranscriptionModelTextBox, OpenAiNotesModelTextBox);

        AzureOpenAiSettingsPanel = new StackPanel();
        AzureOpenAiEndpointTextBox = new TextBox();
        AzureOpenAiEndpointTextBox.TextChanged += RecordingPreference_Changed;
        AzureOpenAiApiKeyBox = new PasswordBox();
        AzureOpenAiApiKeyBox.PasswordChanged += AiProviderSecret_Changed;
        AzureOpenAiTranscriptionDeploymentTextBox = new TextBox();
        AzureOpenAiTranscriptionDeploymentTextBox.TextChanged += RecordingPreference_Changed;
        AzureOpenAiNotesDeploymentTextBox = new TextBox();
        AzureOpenAiNotesDeploymentTextBox.TextChanged += RecordingPreference_Changed;
        AzureOpenAiApiVersionTextBox = new TextBox();
        AzureOpenAiApiVersionTextBox.TextChanged += RecordingPreference_Changed;
        AddChildren(AzureOpenAiSettingsPanel, AzureOpenAiEndpointTextBox, AzureOpenAiApiKeyBox,
            AzureOpenAiTranscriptionDeploymentTextBox, AzureOpenAiNotesDeploymentTextBox, AzureOpenAiApiVersionTextBox);

        TestAiProviderButton = new Button { Content = "Test provider" };
        TestAiProviderButton.Click += TestAiProviderButton_Click;
        AiProviderStatusText = new TextBlock();
        AddChildren(NarrationSettingsPanel, MicrophoneDeviceComboBox, AiProviderComboBox, OpenAiSettingsPanel,
            AzureOpenAiSettingsPanel, TestAiProviderButton, AiProviderStatusText);

        RecordButton = new Button { Content = "Record" };
        RecordButton.Click += RecordButton_Click;
        RecentRecordingsListBox = new ListBox();
        RecentRecordingsListBox.SelectionChanged += RecentRecordingsListBox_SelectionChanged;

        ImportDropTarget = new Border { AllowDrop = true };
        ImportDropTarget.PreviewDragEnter += ImportDropTarget_PreviewDragOver;
        ImportDropTarget.PreviewDragOver += ImportDropTarget_PreviewDragOver;
        ImportDropTarget.PreviewDrop += ImportDropTarget_PreviewDrop;
        ImportButton = new Button { Content = "Import video…" };
        ImportButton.Click += ImportButton_Click;
        ImportDropTarget.Child = ImportButton;

        AddChildren(idleContent, RefreshTargetsButton, CaptureTargetListBox, targetTiles, CustomRegionInfoBlock,
            AppWindowPanel, AppWindowInfoBlock, CaptureCursorCheckBox, CursorDetailOptions, CountdownCheckBox,
            RecordMicrophoneCheckBox, NarrationSettingsPanel, RecordButton, RecentRecordingsListBox, ImportDropTarget);

        // Analyze
        AnalyzePanel = new Grid { Visibility = Visibility.Collapsed };
        var analyzeContent = new StackPanel();
        var analyzeIcon = new Grid();
        AnalyzeIconPulseRing = new UiEllipse();
        AnalyzeIconPulseRingTransform = new ScaleTransform();
        AnalyzeIconPulseRing.RenderTransform = AnalyzeIconPulseRingTransform;
        AnalyzeIconPulseRingSecondary = new UiEllipse();
        AnalyzeIconPulseRingSecondaryTransform = new ScaleTransform();
        AnalyzeIconPulseRingSecondary.RenderTransform = AnalyzeIconPulseRingSecondaryTransform;
        AddChildren(analyzeIcon, AnalyzeIconPulseRing, AnalyzeIconPulseRingSecondary);
        AnalyzeProgressLabel = new TextBlock();
        AnalyzePercentText = new TextBlock();
        AnalyzeProgressBar = new ProgressBar();
        AnalyzeStepExtractText = new TextBlock();
        AnalyzeStepMotionText = new TextBlock();
        AnalyzeStepClassifyText = new TextBlock();
        AnalyzeStepTimelineText = new TextBlock();
        AnalyzeStepTranscriptText = new TextBlock();
        AnalyzeStepThumbText = new TextBlock();
        AddChildren(analyzeContent, analyzeIcon, AnalyzeProgressLabel, AnalyzePercentText, AnalyzeProgressBar,
            AnalyzeStepExtractText, AnalyzeStepMotionText, AnalyzeStepClassifyText, AnalyzeStepTimelineText,
            AnalyzeStepTranscriptText, AnalyzeStepThumbText);
        AnalyzePanel.Children.Add(analyzeContent);

        // Edit
        EditPointsPanel = new Grid { Visibility = Visibility.Collapsed };
        var editContent = new DockPanel();

        var previewPane = new Border { Focusable = true };
        previewPane.KeyDown += PreviewPane_KeyDown;
        previewPane.MouseLeftButtonUp += PreviewPane_MouseLeftButtonUp;
        PreviewPlayer = new UiMediaElement { LoadedBehavior = MediaState.Manual };
        PreviewPlayer.MediaOpened += PreviewPlayer_MediaOpened;
        PreviewPlayer.MediaEnded += PreviewPlayer_MediaEnded;
        EmptyPreviewText = new TextBlock();
        PositionTextBlock = new TextBlock();
        var previewContent = new Grid();
        AddChildren(previewContent, PreviewPlayer, EmptyPreviewText, PositionTextBlock);
        previewPane.Child = previewContent;

        TimelineMarkersCanvas = new Canvas();
        TimelineMarkersCanvas.SizeChanged += TimelineMarkersCanvas_SizeChanged;
        TimelineMarkersCanvas.MouseLeftButtonDown += TimelineMarkersCanvas_MouseLeftButtonDown;
        TimelineMarkersCanvas.MouseMove += TimelineMarkersCanvas_MouseMove;
        TimelineMarkersCanvas.MouseLeftButtonUp += TimelineMarkersCanvas_MouseLeftButtonUp;

        SeekSlider = new Slider();
        SeekSlider.ValueChanged += SeekSlider_ValueChanged;
        SeekSlider.PreviewMouseLeftButtonUp += SeekSlider_PreviewMouseLeftButtonUp;

        var transportBar = new StackPanel { Orientation = Orientation.Horizontal };
        PreviousInteractionButton = new Button { Content = "Previous interaction" };
        PreviousInteractionButton.Click += PreviousInteractionButton_Click;
        PlayPauseButton = new Button { Content = "Play" };
        PlayPauseButton.Click += PlayPauseButton_Click;
        PlaySelectedStepButton = new Button { Content = "Play step" };
        PlaySelectedStepButton.Click += PlaySelectedStepButton_Click;
        NextInteractionButton = new Button { Content = "Next interaction" };
        NextInteractionButton.Click += NextInteractionButton_Click;
        TransportPositionText = new TextBlock();
        AddChildren(transportBar, PreviousInteractionButton, PlayPauseButton, PlaySelectedStepButton,
            NextInteractionButton, TransportPositionText);

        var stepActions = new StackPanel { Orientation = Orientation.Horizontal };
        StepSelectionStatusText = new TextBlock();
        DeleteSelectedStepsButton = new Button { Content = "Delete" };
        DeleteSelectedStepsButton.Click += DeleteSelectedStepsButton_Click;
        MergeSelectedStepsButton = new Button { Content = "Merge" };
        MergeSelectedStepsButton.Click += MergeSelectedStepsButton_Click;
        AddMarkerButton = new Button { Content = "Add marker" };
        AddMarkerButton.Click += AddMarkerButton_Click;
        RemoveMarkerButton = new Button { Content = "Remove marker" };
        RemoveMarkerButton.Click += RemoveMarkerButton_Click;
        AnalyzeButton = new Button { Content = "Analyze again" };
        AnalyzeButton.Click += AnalyzeButton_Click;
        AddChildren(stepActions, StepSelectionStatusText, DeleteSelectedStepsButton, MergeSelectedStepsButton,
            AddMarkerButton, RemoveMarkerButton, AnalyzeButton);

        MarkersGrid = new ListBox();
        MarkersGrid.SelectionChanged += MarkersGrid_SelectionChanged;

        var editFooter = new StackPanel { Orientation = Orientation.Horizontal };
        ExportReadyCountText = new TextBlock();
        GoToExportButton = new Button { Content = "Go to export" };
        GoToExportButton.Click += GoToExportButton_Click;
        AddChildren(editFooter, ExportReadyCountText, GoToExportButton);

        var editLeft = new StackPanel();
        AddChildren(editLeft, previewPane, TimelineMarkersCanvas, SeekSlider, transportBar);
        var editRight = new DockPanel();
        DockPanel.SetDock(stepActions, Dock.Top);
        DockPanel.SetDock(editFooter, Dock.Bottom);
        AddChildren(editRight, stepActions, editFooter, MarkersGrid);
        DockPanel.SetDock(editLeft, Dock.Left);
        AddChildren(editContent, editLeft, editRight);
        EditPointsPanel.Children.Add(editContent);

        // Export
        ExportPanel = new Grid { Visibility = Visibility.Collapsed };
        var exportContent = new DockPanel();
        var exportSettings = new StackPanel();

        DarkThemeCard = CreateThemeCard(out DarkThemePreview);
        LightThemeCard = CreateThemeCard(out LightThemePreview);
        CustomThemeCard = CreateThemeCard(out CustomThemePreview);
        var themeCards = new StackPanel { Orientation = Orientation.Horizontal };
        AddChildren(themeCards, DarkThemeCard, LightThemeCard, CustomThemeCard);

        CustomBackgroundColorPanel = new Border();
        var customBackgroundContent = new StackPanel();
        CustomBackgroundSwatchPanel = new WrapPanel();
        for (int i = 0; i < CustomBackgroundSwatchCount; i++)
        {
            var swatch = new Border { Focusable = true };
            swatch.KeyDown += CustomBackgroundSwatch_KeyDown;
            swatch.MouseLeftButtonUp += CustomBackgroundSwatch_MouseLeftButtonUp;
            CustomBackgroundSwatchPanel.Children.Add(swatch);
        }
        CustomBackgroundColorPickerButton = new Button { Content = "More colours…" };
        CustomBackgroundColorPickerButton.Click += CustomBackgroundColorPickerButton_Click;
        CustomBackgroundSwatchPanel.Children.Add(CustomBackgroundColorPickerButton);
        var selectedColorRow = new StackPanel { Orientation = Orientation.Horizontal };
        SelectedCustomBackgroundColorSwatch = new Border();
        SelectedCustomBackgroundColorText = new TextBlock();
        AddChildren(selectedColorRow, SelectedCustomBackgroundColorSwatch, SelectedCustomBackgroundColorText);
        AddChildren(customBackgroundContent, CustomBackgroundSwatchPanel, selectedColorRow);
        CustomBackgroundColorPanel.Child = customBackgroundContent;

        ExportMediaFormatComboBox = new ComboBox();
        ExportMediaFormatComboBox.SelectionChanged += ExportPreference_Changed;
        ExportAutoplayCheckBox = new CheckBox { Content = "Autoplay on slide enter" };
        ExportAutoplayCheckBox.Checked += ExportPreference_Changed;
        ExportAutoplayCheckBox.Unchecked += ExportPreference_Changed;
        ExportDoneIndicatorCheckBox = new CheckBox { Content = "Show done mark" };
        ExportDoneIndicatorCheckBox.Checked += ExportPreference_Changed;
        ExportDoneIndicatorCheckBox.Unchecked += ExportPreference_Changed;

        ExportButton = new Button { Content = "Export slides" };
        ExportButton.Click += ExportButton_Click;
        ExportingButton = new Button { Content = "Exporting…", Visibility = Visibility.Collapsed };

        ExportCompletePanel = new Grid { Visibility = Visibility.Collapsed };
        var exportCompleteContent = new StackPanel();
        ExportCompletePathText = new TextBlock();
        var openExportButton = new Button { Content = "Open export" };
        openExportButton.Click += OpenExportButton_Click;
        var resetExportButton = new Button { Content = "Export again" };
        resetExportButton.Click += ResetExportButton_Click;
        AddChildren(exportCompleteContent, ExportCompletePathText, openExportButton, resetExportButton);
        ExportCompletePanel.Children.Add(exportCompleteContent);

        AddChildren(exportSettings, themeCards, CustomBackgroundColorPanel, ExportMediaFormatComboBox,
            ExportAutoplayCheckBox, ExportDoneIndicatorCheckBox, ExportButton, ExportingButton, ExportCompletePanel);

        ExportSlidePreviewListBox = new ListBox();
        DockPanel.SetDock(exportSettings, Dock.Left);
        AddChildren(exportContent, exportSettings, ExportSlidePreviewListBox);
        ExportPanel.Children.Add(exportContent);

        // Record: recording in progress
        RecordingStatePanel = new Grid { Visibility = Visibility.Collapsed };
        var recordingContent = new StackPanel();
        RecordingPreviewBorder = new Border();
        var recordingPreviewContent = new Grid();
        RecordingPreviewImage = new UiImage();
        RecordingBadge = new Border();
        RecordingElapsedText = new TextBlock();
        RecordingBadge.Child = RecordingElapsedText;
        RecordingDisplayLabel = new TextBlock();
        RecordingPreviewPlaceholder = new Grid();
        CountdownNumberText = new TextBlock();
        CountdownCaptionText = new TextBlock();
        var countdownContent = new StackPanel();
        AddChildren(countdownContent, CountdownNumberText, CountdownCaptionText);
        RecordingPreviewPlaceholder.Children.Add(countdownContent);
        AddChildren(recordingPreviewContent, RecordingPreviewImage, RecordingBadge, RecordingDisplayLabel,
            RecordingPreviewPlaceholder);
        RecordingPreviewBorder.Child = recordingPreviewContent;
        RecordingStatusTitle = new TextBlock();
        RecordingStatusDetail = new TextBlock();
        StopButton = new Button { Content = "Stop" };
        StopButton.Click += StopButton_Click;
        AddChildren(recordingContent, RecordingPreviewBorder, RecordingStatusTitle, RecordingStatusDetail, StopButton);
        RecordingStatePanel.Children.Add(recordingContent);

        // Record: recording saved
        DoneRecordPanel = new Grid { Visibility = Visibility.Collapsed };
        var doneContent = new StackPanel();
        SavedPreviewSurface = new Border { Focusable = true };
        SavedPreviewSurface.KeyDown += SavedPreviewSurface_KeyDown;
        SavedPreviewSurface.MouseEnter += SavedPreviewSurface_MouseEnter;
        SavedPreviewSurface.MouseLeave += SavedPreviewSurface_MouseLeave;
        SavedPreviewSurface.MouseLeftButtonUp += SavedPreviewSurface_MouseLeftButtonUp;
        var savedPreviewContent = new Grid();
        SavedPreviewPlayer = new UiMediaElement { LoadedBehavior = MediaState.Manual };
        SavedPreviewPlayer.MediaOpened += SavedPreviewPlayer_MediaOpened;
        SavedPreviewPlayer.MediaEnded += SavedPreviewPlayer_MediaEnded;
        SavedPreviewPoster = new UiImage();
        SavedPreviewButton = new Button();
        SavedPreviewButton.Click += SavedPreviewButton_Click;
        var savedPreviewButtonContent = new Grid();
        SavedPreviewPlayIcon = new Viewbox();
        SavedPreviewPauseIcon = new Viewbox();
        AddChildren(savedPreviewButtonContent, SavedPreviewPlayIcon, SavedPreviewPauseIcon);
        SavedPreviewButton.Content = savedPreviewButtonContent;
        SavedPreviewCaptionPanel = new StackPanel();
        SavedVideoNameText = new TextBlock();
        SavedDurationText = new TextBlock();
        AddChildren(SavedPreviewCaptionPanel, SavedVideoNameText, SavedDurationText);
        AddChildren(savedPreviewContent, SavedPreviewPlayer, SavedPreviewPoster, SavedPreviewButton, SavedPreviewCaptionPanel);
        SavedPreviewSurface.Child = savedPreviewContent;
        SavedFileTitleText = new TextBlock();
        SavedFileMetaText = new TextBlock();
        var doneActions = new StackPanel { Orientation = Orientation.Horizontal };
        DiscardButton = new Button { Content = "Discard" };
        DiscardButton.Click += DiscardButton_Click;
        AnalyzeRecordingButton = new Button { Content = "Analyze" };
        AnalyzeRecordingButton.Click += AnalyzeButton_Click;
        AddChildren(doneActions, DiscardButton, AnalyzeRecordingButton);
        AddChildren(doneContent, SavedPreviewSurface, SavedFileTitleText, SavedFileMetaText, doneActions);
        DoneRecordPanel.Children.Add(doneContent);

        AddChildren(contentHost, IdleRecordPanel, AnalyzePanel, EditPointsPanel, ExportPanel, RecordingStatePanel, DoneRecordPanel);
        shell.Children.Add(footer);
        shell.Children.Add(contentHost);

        // Overlays
        NewRecordingConfirmOverlay = new Grid { Visibility = Visibility.Collapsed };
        var newRecordingConfirmContent = new StackPanel();
        var cancelNewRecordingButton = new Button { Content = "Keep current recording" };
        cancelNewRecordingButton.Click += CancelNewRecordingButton_Click;
        var confirmNewRecordingButton = new Button { Content = "Start new recording" };
        confirmNewRecordingButton.Click += ConfirmNewRecordingButton_Click;
        AddChildren(newRecordingConfirmContent, cancelNewRecordingButton, confirmNewRecordingButton);
        NewRecordingConfirmOverlay.Children.Add(newRecordingConfirmContent);

        AboutOverlay = new Grid { Visibility = Visibility.Collapsed };
        var aboutContent = new StackPanel();
        AboutVersionText = new TextBlock();
        AboutCopyrightText = new TextBlock();
        var privacyButton = new Button { Content = "Privacy" };
        privacyButton.Click += PrivacyButton_Click;
        var termsButton = new Button { Content = "Terms" };
        termsButton.Click += TermsButton_Click;
        var licenseButton = new Button { Content = "License" };
        licenseButton.Click += LicenseButton_Click;
        var closeAboutButton = new Button { Content = "Close" };
        closeAboutButton.Click += CloseAboutButton_Click;
        AddChildren(aboutContent, AboutVersionText, AboutCopyrightText, privacyButton, termsButton, licenseButton, closeAboutButton);
        AboutOverlay.Children.Add(aboutContent);

        AddChildren(rootGrid, NewRecordingConfirmOverlay, AboutOverlay);
        Content = rootGrid;
    }

    /// <summary>
    /// All three theme cards share the same key, click, load and resize handlers, so those handlers
    /// must tell the cards apart by sender. The preview border comes back through the out parameter
    /// so the caller can keep it in its own field.
    /// </summary>
    private Border CreateThemeCard(out Border preview)
    {
        var card = new Border { Focusable = true };
        card.KeyDown += ThemeCard_KeyDown;
        card.MouseLeftButtonUp += ThemeCard_MouseLeftButtonUp;
        // Hooking both Loaded and SizeChanged lets the handler run at first layout and again on
        // every resize.
        card.Loaded += ThemeCard_Loaded;
        card.SizeChanged += ThemeCard_SizeChanged;
        // The preview border is the card's only child.
        preview = new Border();
        card.Child = preview;
        return card;
    }

    /// <summary>
    /// Children are added in argument order. In a Grid, later children draw on top of earlier ones,
    /// so reordering changes layering. For example, RecordingPreviewPlaceholder covers
    /// RecordingPreviewImage, and SavedPreviewButton sits above SavedPreviewPoster.
    /// </summary>
    private static void AddChildren(Panel panel, params UIElement[] children)
    {
        foreach (var child in children)
        {
            // Children are appended and never inserted, so existing children keep their indexes.
            // CustomBackgroundSwatchCount depends on this.
            panel.Children.Add(child);
        }
    }
}
