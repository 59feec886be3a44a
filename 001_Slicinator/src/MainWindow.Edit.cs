using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Slicinator;

public partial class MainWindow
{
    private void AnalyzeButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void PreviewPane_KeyDown(object sender, KeyEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void PreviewPane_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void PreviewPlayer_MediaOpened(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void PreviewPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void TimelineMarkersCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void TimelineMarkersCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void TimelineMarkersCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void TimelineMarkersCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void SeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        throw new NotImplementedException();
    }

    private void SeekSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void PreviousInteractionButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void PlaySelectedStepButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void NextInteractionButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void DeleteSelectedStepsButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void MergeSelectedStepsButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void AddMarkerButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void RemoveMarkerButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void MarkersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void GoToExportButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }
}
