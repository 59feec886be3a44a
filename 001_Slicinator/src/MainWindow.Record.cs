using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Slicinator;

public partial class MainWindow
{
    private void RefreshTargetsButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void CaptureTargetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void CustomRegionTile_KeyDown(object sender, KeyEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void CustomRegionTile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ClearCustomRegionButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void AppWindowTile_KeyDown(object sender, KeyEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void AppWindowTile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void RefreshWindowTargetsButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void WindowTargetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ClearAppWindowButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void CaptureCursorCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void RecordingPreference_Changed(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void AiProvider_Changed(object sender, SelectionChangedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void AiProviderSecret_Changed(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void TestAiProviderButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void RecentRecordingsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ImportDropTarget_PreviewDragOver(object sender, DragEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ImportDropTarget_PreviewDrop(object sender, DragEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void SavedPreviewSurface_KeyDown(object sender, KeyEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void SavedPreviewSurface_MouseEnter(object sender, MouseEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void SavedPreviewSurface_MouseLeave(object sender, MouseEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void SavedPreviewSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void SavedPreviewPlayer_MediaOpened(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void SavedPreviewPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void SavedPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void DiscardButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }
}
