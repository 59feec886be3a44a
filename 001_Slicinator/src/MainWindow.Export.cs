using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Slicinator;

public partial class MainWindow
{
    private void ThemeCard_KeyDown(object sender, KeyEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ThemeCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ThemeCard_Loaded(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ThemeCard_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void CustomBackgroundSwatch_KeyDown(object sender, KeyEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void CustomBackgroundSwatch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void CustomBackgroundColorPickerButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ExportPreference_Changed(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void OpenExportButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }

    private void ResetExportButton_Click(object sender, RoutedEventArgs e)
    {
        throw new NotImplementedException();
    }
}
