/*
 * Shows update download progress in a window themed like the rest of the app. SetProgress moves
 * the bar and the status text together, and Escape closes the window.
 */
using System.Windows;
using System.Windows.Input;
using Slicinator.Services;

namespace Slicinator.Views;

public partial class UpdateProgressDialog : Window
{
    public UpdateProgressDialog(string statusText)
    {
        InitializeComponent();
        AppThemeService.Apply(Resources);
        NativeWindowThemeService.ApplyTitleBar(this, AppThemeService.UseLightTheme());
        PreviewKeyDown += Dialog_PreviewKeyDown;
        StatusText.Text = statusText;
    }

    public void SetProgress(int progress)
    {
        // Out-of-range values are clamped, so 130 shows 100% and -5 shows 0%.
        var boundedProgress = Math.Clamp(progress, 0, 100);
        DownloadProgress.Value = boundedProgress;
        StatusText.Text = $"Downloading update... {boundedProgress}%";
    }

    private void Dialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        Close();
        e.Handled = true;
    }
}
