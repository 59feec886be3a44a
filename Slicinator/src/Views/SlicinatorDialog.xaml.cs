using System.Windows;
using System.Windows.Input;
using Slicinator.Services;

namespace Slicinator.Views;

/// <summary>
/// The app's own themed message box, so questions and notices match the window they belong to.
/// </summary>
public partial class SlicinatorDialog : Window
{
    private SlicinatorDialog(Window owner, string title, string message, string primaryText, string? secondaryText)
    {
        InitializeComponent();
        AppThemeService.Apply(Resources);
        NativeWindowThemeService.ApplyTitleBar(this, AppThemeService.UseLightTheme());
        SetResourceReference(BackgroundProperty, "WindowBackground");
        SetResourceReference(ForegroundProperty, "Ink");
        // Escape is the secondary choice, seen before a focused button can take the key.
        PreviewKeyDown += Dialog_PreviewKeyDown;
        Owner = owner;
        Title = title;
        MessageText.Text = message;
        PrimaryButton.Content = primaryText;
        if (secondaryText is null)
        {
            SecondaryButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            SecondaryButton.Content = secondaryText;
        }
    }

    /// <summary>
    /// True when the user picks the primary button; closing the dialog any other way is the
    /// secondary choice.
    /// </summary>
    public static bool Show(Window owner, string title, string message, string primaryText, string secondaryText)
    {
        return new SlicinatorDialog(owner, title, message, primaryText, secondaryText).ShowDialog() == true;
    }

    public static void ShowMessage(Window owner, string title, string message, string buttonText)
    {
        new SlicinatorDialog(owner, title, message, buttonText, null).ShowDialog();
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Dialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        DialogResult = false;
        e.Handled = true;
    }
}
