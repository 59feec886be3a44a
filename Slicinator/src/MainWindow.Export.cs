using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Slicinator.Core;
using Slicinator.Models;
using UiImage = System.Windows.Controls.Image;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;

namespace Slicinator;

/// <summary>
/// The Export step: slide theme, clip format and playback settings, then the export itself.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Indexed by swatch position in InitializeExportStep. Each value is stored as the swatch Tag
    /// and passed on as a custom background.
    /// </summary>
    private static readonly string[] PresetBackgroundColors =
        { "#2563EB", "#7C3AED", "#DB2777", "#DC2626", "#EA580C", "#16A34A", "#0D9488", "#334155" };

    private readonly SlideDeckExporter _exporter = new();
    private bool _exportRunning;
    private string? _exportIndexPath;

    private void InitializeExportStep()
    {
        foreach (var (card, theme) in GetThemeCards())
        {
            card.Tag = theme;
            card.Width = 180;
            card.Margin = new Thickness(0, 0, 8, 8);
            card.Padding = new Thickness(6);
            card.BorderThickness = new Thickness(2);
            card.CornerRadius = new CornerRadius(8);
            card.Cursor = Cursors.Hand;
            ((Border)card.Child).Child = new TextBlock
            {
                Text = theme.ToString(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // Swatches are filled by position. The panel needs at least CustomBackgroundSwatchCount
        // Border children, and PresetBackgroundColors at least as many entries.
        for (var index = 0; index < CustomBackgroundSwatchCount; index++)
        {
            var swatch = (Border)CustomBackgroundSwatchPanel.Children[index];
            swatch.Tag = PresetBackgroundColors[index];
            swatch.Background = CreateBrush(PresetBackgroundColors[index]);
            swatch.Width = swatch.Height = 28;
            swatch.Margin = new Thickness(0, 0, 6, 6);
            swatch.CornerRadius = new CornerRadius(4);
            swatch.Cursor = Cursors.Hand;
            swatch.ToolTip = PresetBackgroundColors[index];
        }

        SelectedCustomBackgroundColorSwatch.Width = SelectedCustomBackgroundColorSwatch.Height = 24;
        SelectedCustomBackgroundColorSwatch.Margin = new Thickness(0, 0, 8, 0);
        ExportMediaFormatComboBox.Items.Add(new ComboBoxItem { Content = "Animated GIF", Tag = ExportMediaFormat.AnimatedGif });
        ExportMediaFormatComboBox.Items.Add(new ComboBoxItem { Content = "MP4 video", Tag = ExportMediaFormat.Mp4 });
        // The index must follow the order of the two Items.Add calls above, with Mp4 second. Any
        // other saved format selects the GIF item.
        ExportMediaFormatComboBox.SelectedIndex = _preferences.ExportMediaFormat == ExportMediaFormat.Mp4 ? 1 : 0;
        ExportAutoplayCheckBox.IsChecked = _preferences.AutoplayOnSlideEnter;
        ExportDoneIndicatorCheckBox.IsChecked = _preferences.ShowDoneIndicator;
        UpdateThemeCards();
    }

    private void ThemeCard_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is Border { Tag: ExportSlideTheme theme })
        {
            ActivateOnKey(e, () => PickTheme(theme));
        }
    }

    private void ThemeCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border { Tag: ExportSlideTheme theme })
        {
            PickTheme(theme);
        }
    }

    private void ThemeCard_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateThemeCards();
    }

    private void ThemeCard_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var card = (Border)sender;
        // Keeps the preview at 16:9 inside the card's padding and border. At width 180 the inner
        // width is 180 - 6 - 6 - 2 - 2 = 164, so the height is 92.25. Math.Max keeps the height at
        // zero when the width is smaller than the chrome.
        var inner = e.NewSize.Width - card.Padding.Left - card.Padding.Right - card.BorderThickness.Left - card.BorderThickness.Right;
        ((Border)card.Child).Height = Math.Max(0, inner) * 9 / 16;
    }

    private void CustomBackgroundSwatch_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is Border { Tag: string color })
        {
            ActivateOnKey(e, () => PickCustomBackground(color));
        }
    }

    private void CustomBackgroundSwatch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border { Tag: string color })
        {
            PickCustomBackground(color);
        }
    }

    private void CustomBackgroundColorPickerButton_Click(object sender, RoutedEventArgs e)
    {
        // The stored colour must parse here. Only its RGB part goes to the dialog.
        var current = (MediaColor)MediaColorConverter.ConvertFromString(_preferences.CustomBackgroundColor);
        using var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B)
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // Written as #RRGGBB, the same form as the presets. For example, R=37, G=99, B=235
            // gives "#2563EB". Alpha is not kept.
            PickCustomBackground($"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}");
        }
    }

    private void ExportPreference_Changed(object sender, RoutedEventArgs e)
    {
        // Changes raised while controls are filled from preferences must not be written back.
        if (_loadingPreferences)
        {
            return;
        }

        SavePreferences(_preferences with
        {
            ExportMediaFormat = (ExportMediaFormatComboBox.SelectedItem as ComboBoxItem)?.Tag as ExportMediaFormat? ?? ExportMediaFormat.AnimatedGif,
            AutoplayOnSlideEnter = ExportAutoplayCheckBox.IsChecked == true,
            ShowDoneIndicator = ExportDoneIndicatorCheckBox.IsChecked == true
        });
    }

    /// <summary>
    /// Writes the slides into "&lt;video name&gt; slides" beside the video, then lists them with
    /// their thumbnails and notes.
    /// </summary>
    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while busy, without a current video, or with no slides to export.
        if (IsBusy || _currentVideoPath is not { } videoPath || _steps.Count == 0)
        {
            return;
        }

        // Holds the list the export started with, so the progress text and the final count agree
        // even if _steps is replaced during the awaits.
        var steps = _steps;
        _exportRunning = true;
        ExportButton.Visibility = Visibility.Collapsed;
        ExportingButton.Visibility = Visibility.Visible;
        ExportingButton.IsEnabled = false;
        ExportingButton.Content = $"Exporting… 0 of {steps.Count}";
        // For C:\Videos\Demo.mp4 this gives C:\Videos\Demo slides. An empty directory part leaves
        // a relative folder name.
        var outputDirectory = Path.Combine(Path.GetDirectoryName(videoPath) ?? string.Empty, Path.GetFileNameWithoutExtension(videoPath) + " slides");
        try
        {
            var indexPath = await _exporter.ExportAsync(
                videoPath, steps, _slideNotes, _preferences, outputDirectory,
                new Progress<int>(done => ExportingButton.Content = $"Exporting… {done} of {steps.Count}"));
            // Thumbnails for the list go to the working directory, not the export folder.
            var thumbnails = await _analyzer.CreateThumbnailsAsync(videoPath, steps, Path.Combine(GetWorkingDirectory(), "thumbnails"));
            ExportSlidePreviewListBox.Items.Clear();
            for (var index = 0; index < thumbnails.Count; index++)
            {
                // Slide numbers are 1-based, matching ScreenRecordingSlideNote.SlideNumber.
                ExportSlidePreviewListBox.Items.Add(CreateSlidePreview(index + 1, thumbnails[index]));
            }

            // Set only after both awaits succeed, so Open never points at a failed export.
            _exportIndexPath = indexPath;
            ExportCompletePathText.Text = indexPath;
            ExportCompletePanel.Visibility = Visibility.Visible;
            SetStatus($"Exported {DisplayText.Count(steps.Count, "slide")}.");
        }
        catch (Exception exception)
        {
            // Only on failure does the Export button come back. After success the complete panel
            // stays until ResetExport.
            ExportButton.Visibility = Visibility.Visible;
            SetStatus("Export failed: " + exception.Message);
        }
        finally
        {
            // Cleared in finally before UpdateStepBar runs, so the bar reads the finished state on
            // both paths.
            _exportRunning = false;
            ExportingButton.Visibility = Visibility.Collapsed;
            UpdateStepBar();
        }
    }

    private void OpenExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_exportIndexPath is not null)
        {
            OpenWithShell(_exportIndexPath);
        }
    }

    private void ResetExportButton_Click(object sender, RoutedEventArgs e)
    {
        ResetExport();
    }

    private void PrepareExportStep()
    {
        // With no slides the Export button stays disabled.
        ExportButton.IsEnabled = _steps.Count > 0;
        UpdateThemeCards();
    }

    private void ResetExport()
    {
        _exportIndexPath = null;
        ExportSlidePreviewListBox.Items.Clear();
        ExportCompletePanel.Visibility = Visibility.Collapsed;
        ExportingButton.Visibility = Visibility.Collapsed;
        ExportButton.Visibility = Visibility.Visible;
    }

    private (Border Card, ExportSlideTheme Theme)[] GetThemeCards()
    {
        return new[]
        {
            (DarkThemeCard, ExportSlideTheme.Dark),
            (LightThemeCard, ExportSlideTheme.Light),
            (CustomThemeCard, ExportSlideTheme.Custom)
        };
    }

    private void PickTheme(ExportSlideTheme theme)
    {
        SavePreferences(_preferences with { ExportTheme = theme });
        UpdateThemeCards();
    }

    private void PickCustomBackground(string color)
    {
        SavePreferences(_preferences with { CustomBackgroundColor = color });
        UpdateThemeCards();
    }

    /// <summary>
    /// Marks the picked card, paints each preview in its theme's slide colours, and shows the
    /// custom colour settings only for Custom.
    /// </summary>
    private void UpdateThemeCards()
    {
        foreach (var (card, theme) in GetThemeCards())
        {
            card.SetResourceReference(Border.BorderBrushProperty, theme == _preferences.ExportTheme ? "Accent" : "BorderSoft");
            // Colours come from the exporter with only the theme swapped. Each card previews its
            // own theme, and the Custom card keeps the saved custom colour.
            var (background, foreground) = SlideDeckExporter.GetThemeColors(_preferences with { ExportTheme = theme });
            var preview = (Border)card.Child;
            preview.Background = CreateBrush(background);
            ((TextBlock)preview.Child).Foreground = CreateBrush(foreground);
        }

        CustomBackgroundColorPanel.Visibility = _preferences.ExportTheme == ExportSlideTheme.Custom ? Visibility.Visible : Visibility.Collapsed;
        // The selected-colour swatch always shows the Custom theme's background, whichever theme
        // is picked.
        var (customBackground, _) = SlideDeckExporter.GetThemeColors(_preferences with { ExportTheme = ExportSlideTheme.Custom });
        SelectedCustomBackgroundColorSwatch.Background = CreateBrush(customBackground);
        SelectedCustomBackgroundColorText.Text = customBackground;
    }

    private ListBoxItem CreateSlidePreview(int slideNumber, string thumbnailPath)
    {
        // A slide without a note shows an empty text line.
        var note = _slideNotes.FirstOrDefault(candidate => candidate.SlideNumber == slideNumber)?.NotesText ?? string.Empty;
        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = $"Slide {slideNumber}", FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
        row.Children.Add(new UiImage { Source = LoadImage(thumbnailPath), Width = 160 });
        row.Children.Add(text);
        return new ListBoxItem { Content = row };
    }

    private static SolidColorBrush CreateBrush(string color)
    {
        // Throws when the string is not a colour the converter accepts.
        return new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString(color));
    }
}
