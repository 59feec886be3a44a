using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Slicinator;

public partial class MainWindow
{
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void NewRecordingButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void OverflowMenuButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void SendFeedbackMenuItem_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void MaximizeRestore_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void StepContainer_KeyDown(object sender, KeyEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void RecordStep_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void AnalyzeStep_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void EditStep_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ExportStep_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void CancelNewRecordingButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ConfirmNewRecordingButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void PrivacyButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void TermsButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void CloseAboutButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }
}
