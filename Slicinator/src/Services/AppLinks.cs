namespace Slicinator.Services;

/// <summary>
/// The web addresses the window opens, in one place. Placeholders until the product's pages exist,
/// like AppUpdateService.DefaultUpdateUrl.
/// </summary>
public static class AppLinks
{
    public const string FeedbackUrl = "https://updates.example/slicinator/feedback";
    public const string PrivacyUrl = "https://updates.example/slicinator/privacy";
    public const string TermsUrl = "https://updates.example/slicinator/terms";
    public const string LicenseUrl = "https://updates.example/slicinator/license";
}
