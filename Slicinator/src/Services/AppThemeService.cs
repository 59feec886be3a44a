/*
 * Builds the window colours from the user's Windows app-theme setting. UseLightTheme reads the
 * per-user Personalize registry value, and Apply uses the answer to pick one of two key-to-hex
 * palettes. For each entry, SetBrushColor updates the SolidColorBrush stored under that key in the
 * given ResourceDictionary. A brush that can still change is recoloured where it stands, so
 * anything holding that same brush object picks up the new colour. Apply can be called again later
 * to re-theme resources that are already loaded.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;
using MediaBrush = System.Windows.Media.SolidColorBrush;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;

namespace Slicinator.Services;

internal static class AppThemeService
{
    /// <summary>
    /// Full hive-qualified key path, which is the form the static Registry.GetValue overload
    /// requires.
    /// </summary>
    private const string PersonalizeRegistryPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Colour strings in the formats ColorConverter parses: #RRGGBB, or #AARRGGBB for the two
    /// overlay entries, where the leading pair is alpha so the overlay shows what lies beneath it.
    /// Each key names the resource entry that SetBrushColor writes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DarkPalette = new Dictionary<string, string>()
    {
        ["WindowBackground"] = "#0E141D",
        ["Ink"] = "#F8FAFC",
        ["MutedInk"] = "#8A93A5",
        ["DimInk"] = "#7E8798",
        ["Panel"] = "#111821",
        ["PanelSoft"] = "#171E29",
        ["PanelLift"] = "#1D2633",
        ["BorderSoft"] = "#2B3442",
        ["TitleBarBackground"] = "#121922",
        ["TitleBarBorder"] = "#26303D",
        ["TitleBarText"] = "#F8FAFC",
        ["TitleBarMutedText"] = "#8A93A5",
        ["TitleBarSeparator"] = "#3C4655",
        ["TitleBarButtonHover"] = "#202938",
        ["TitleBarCloseHover"] = "#C42B1C",
        ["ButtonBackground"] = "#202938",
        ["ButtonBorder"] = "#354153",
        ["ButtonHoverBackground"] = "#273245",
        ["ButtonHoverBorder"] = "#435066",
        ["ButtonPressedBackground"] = "#182231",
        ["ButtonPressedBorder"] = "#52627B",
        ["ButtonDisabledBackground"] = "#161D28",
        ["ButtonDisabledBorder"] = "#283241",
        ["Accent"] = "#0078D4",
        ["AccentHot"] = "#1499F3",
        ["AccentText"] = "#4FC3F7",
        ["AccentButtonBackground"] = "#005FA3",
        ["AccentButtonHover"] = "#006CBF",
        ["AccentButtonPressed"] = "#004F8A",
        ["AccentButtonDisabledBackground"] = "#1A2635",
        ["AccentButtonDisabledBorder"] = "#26384B",
        ["SubtleAccentBackground"] = "#0B3458",
        ["SubtleAccentBorder"] = "#0B70B7",
        ["SubtleAccentHoverBackground"] = "#104A78",
        ["SubtleAccentPressedBackground"] = "#082B49",
        ["SubtleAccentText"] = "#4FC3F7",
        ["DangerButtonBackground"] = "#DC2626",
        ["DangerButtonBorder"] = "#EF4444",
        ["DangerButtonHoverBackground"] = "#B91C1C",
        ["DangerButtonHoverBorder"] = "#EF4444",
        ["DangerButtonPressedBackground"] = "#991B1B",
        ["DangerButtonDisabledBackground"] = "#2A1B22",
        ["DangerButtonDisabledBorder"] = "#4A2730",
        ["ToggleTrack"] = "#303947",
        ["ToggleTrackHover"] = "#425066",
        ["ToggleTrackDisabled"] = "#252E3A",
        ["ToggleThumb"] = "#F8FAFC",
        ["ToggleThumbDisabled"] = "#687383",
        ["SegmentHoverBackground"] = "#202938",
        ["SelectedSurface"] = "#102235",
        ["HoverBorder"] = "#3D4A5F",
        ["SectionLabelInk"] = "#7B8495",
        ["ComboPopupBackground"] = "#202938",
        ["ComboPopupBorder"] = "#52627B",
        ["DataGridRowBackground"] = "#171E29",
        ["DataGridAltRowBackground"] = "#141B25",
        ["ScrollBarBackground"] = "#0F151E",
        ["ScrollBarThumbBrush"] = "#3A4658",
        ["ScrollBarThumbHoverBrush"] = "#52627B",
        ["SeparatorBrush"] = "#283241",
        ["FooterBackground"] = "#0F151E",
        ["InfoSurface"] = "#0A2136",
        ["InfoBorder"] = "#0B70B7",
        ["InfoText"] = "#4FC3F7",
        ["InfoMutedText"] = "#A9B5C6",
        ["Success"] = "#22C55E",
        ["SuccessSurface"] = "#062E22",
        ["SuccessBorder"] = "#16A34A",
        ["SuccessText"] = "#C7F9D4",
        ["Warning"] = "#F59E0B",
        ["WarningSurface"] = "#2A241F",
        ["WarningText"] = "#FDE68A",
        ["WarningIcon"] = "#FACC15",
        ["DialogOverlay"] = "#BB000000",
        ["ConfirmOverlay"] = "#99000000",
        ["LinkText"] = "#4FC3F7",
        ["StepActiveBackground"] = "#005FA3",
        ["StepCompleteBackground"] = "#0B5C3C",
        ["StepAvailableBackground"] = "#0D4061",
        ["StepDisabledBackground"] = "#151D28",
        ["StepActiveIconBackground"] = "#001E33",
        ["StepCompleteIconBackground"] = "#031A12",
        ["StepAvailableIconBackground"] = "#022439",
        ["StepDisabledIconBackground"] = "#252E3A",
        ["StepActiveTitle"] = "#FFFFFF",
        ["StepCompleteTitle"] = "#FFFFFF",
        ["StepAvailableTitle"] = "#FFFFFF",
        ["StepDisabledTitle"] = "#C4CDDB",
        ["StepActiveSubtitle"] = "#FFFFFF",
        ["StepCompleteSubtitle"] = "#D1FAE5",
        ["StepAvailableSubtitle"] = "#D5EDFF",
        ["StepDisabledSubtitle"] = "#ADB8C9",
        ["StepActiveIconGlyph"] = "#FFFFFF",
        ["StepCompleteIconGlyph"] = "#D1FAE5",
        ["StepAvailableIconGlyph"] = "#D5EDFF",
        ["StepDisabledIconGlyph"] = "#C4CDDB"
    };

    /// <summary>
    /// Uses the same key names as DarkPalette, so switching palettes recolours the same set of
    /// brushes. A key left out of either palette would keep whatever colour it was last given.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LightPalette = new Dictionary<string, string>()
    {
        ["WindowBackground"] = "#F3F6FA",
        ["Ink"] = "#111827",
        ["MutedInk"] = "#4B5563",
        ["DimInk"] = "#5F6B7A",
        ["Panel"] = "#FFFFFF",
        ["PanelSoft"] = "#FFFFFF",
        ["PanelLift"] = "#EEF3F8",
        ["BorderSoft"] = "#C7D2E1",
        ["TitleBarBackground"] = "#F7F8FA",
        ["TitleBarBorder"] = "#D5DAE3",
        ["TitleBarText"] = "#1F2937",
        ["TitleBarMutedText"] = "#4B5563",
        ["TitleBarSeparator"] = "#B9C1CC",
        ["TitleBarButtonHover"] = "#E9EDF3",
        ["TitleBarCloseHover"] = "#C42B1C",
        ["ButtonBackground"] = "#FFFFFF",
        ["ButtonBorder"] = "#B8C4D4",
        ["ButtonHoverBackground"] = "#EEF3F8",
        ["ButtonHoverBorder"] = "#8CA0B8",
        ["ButtonPressedBackground"] = "#E2E8F0",
        ["ButtonPressedBorder"] = "#6B7C90",
        ["ButtonDisabledBackground"] = "#EDF2F7",
        ["ButtonDisabledBorder"] = "#C7D2E1",
        ["Accent"] = "#006FB9",
        ["AccentHot"] = "#005FA3",
        ["AccentText"] = "#075985",
        ["AccentButtonBackground"] = "#005FA3",
        ["AccentButtonHover"] = "#006CBF",
        ["AccentButtonPressed"] = "#004F8A",
        ["AccentButtonDisabledBackground"] = "#DCEAF5",
        ["AccentButtonDisabledBorder"] = "#B7CEE2",
        ["SubtleAccentBackground"] = "#E8F4FE",
        ["SubtleAccentBorder"] = "#8CCCF5",
        ["SubtleAccentHoverBackground"] = "#D7ECFB",
        ["SubtleAccentPressedBackground"] = "#C5E2F6",
        ["SubtleAccentText"] = "#075985",
        ["DangerButtonBackground"] = "#B91C1C",
        ["DangerButtonBorder"] = "#991B1B",
        ["DangerButtonHoverBackground"] = "#991B1B",
        ["DangerButtonHoverBorder"] = "#7F1D1D",
        ["DangerButtonPressedBackground"] = "#7F1D1D",
        ["DangerButtonDisabledBackground"] = "#F4DADA",
        ["DangerButtonDisabledBorder"] = "#E8B7B7",
        ["ToggleTrack"] = "#CBD5E1",
        ["ToggleTrackHover"] = "#B8C4D4",
        ["ToggleTrackDisabled"] = "#E2E8F0",
        ["ToggleThumb"] = "#FFFFFF",
        ["ToggleThumbDisabled"] = "#94A3B8",
        ["SegmentHoverBackground"] = "#EEF3F8",
        ["SelectedSurface"] = "#E8F4FE",
        ["HoverBorder"] = "#8CA0B8",
        ["SectionLabelInk"] = "#4B5563",
        ["ComboPopupBackground"] = "#FFFFFF",
        ["ComboPopupBorder"] = "#8CA0B8",
        ["DataGridRowBackground"] = "#FFFFFF",
        ["DataGridAltRowBackground"] = "#F8FAFC",
        ["ScrollBarBackground"] = "#EEF3F8",
        ["ScrollBarThumbBrush"] = "#8CA0B8",
        ["ScrollBarThumbHoverBrush"] = "#64748B",
        ["SeparatorBrush"] = "#CBD5E1",
        ["FooterBackground"] = "#FFFFFF",
        ["InfoSurface"] = "#E8F4FE",
        ["InfoBorder"] = "#8CCCF5",
        ["InfoText"] = "#075985",
        ["InfoMutedText"] = "#334155",
        ["Success"] = "#15803D",
        ["SuccessSurface"] = "#E8F8ED",
        ["SuccessBorder"] = "#87C99A",
        ["SuccessText"] = "#14532D",
        ["Warning"] = "#A16207",
        ["WarningSurface"] = "#FFF7D6",
        ["WarningText"] = "#5F4400",
        ["WarningIcon"] = "#A16207",
        ["DialogOverlay"] = "#66000000",
        ["ConfirmOverlay"] = "#66000000",
        ["LinkText"] = "#075985",
        ["StepActiveBackground"] = "#006FB9",
        ["StepCompleteBackground"] = "#E8F8ED",
        ["StepAvailableBackground"] = "#E8F4FE",
        ["StepDisabledBackground"] = "#F7F9FC",
        ["StepActiveIconBackground"] = "#005FA3",
        ["StepCompleteIconBackground"] = "#CFEFDB",
        ["StepAvailableIconBackground"] = "#D7ECFB",
        ["StepDisabledIconBackground"] = "#E2E8F0",
        ["StepActiveTitle"] = "#FFFFFF",
        ["StepCompleteTitle"] = "#14532D",
        ["StepAvailableTitle"] = "#075985",
        ["StepDisabledTitle"] = "#4B5563",
        ["StepActiveSubtitle"] = "#FFFFFF",
        ["StepCompleteSubtitle"] = "#166534",
        ["StepAvailableSubtitle"] = "#334155",
        ["StepDisabledSubtitle"] = "#64748B",
        ["StepActiveIconGlyph"] = "#FFFFFF",
        ["StepCompleteIconGlyph"] = "#14532D",
        ["StepAvailableIconGlyph"] = "#075985",
        ["StepDisabledIconGlyph"] = "#64748B"
    };

    /// <summary>
    /// Returns true only when the registry value is a non-zero int, which is how a REG_DWORD comes
    /// back. A missing key, a missing value or a value of another type all give false, so dark is
    /// the fallback theme.
    /// </summary>
    public static bool UseLightTheme()
    {
        // GetValue returns the supplied default of 0 when the value is absent and null when the
        // key itself is absent; both paths lead to false below.
        var value = Registry.GetValue(PersonalizeRegistryPath, "AppsUseLightTheme", 0);
        return value is int intValue && intValue != 0;
    }

    /// <summary>
    /// Reads the registry on every call, so calling it again after the system theme changes
    /// switches palettes. It only touches the keys listed in the chosen palette.
    /// </summary>
    public static void Apply(ResourceDictionary resources)
    {
        var palette = UseLightTheme() ? LightPalette : DarkPalette;
        // Deconstruction into (key, color) works because KeyValuePair supplies Deconstruct.
        foreach (var (key, color) in palette)
        {
            SetBrushColor(resources, key, color);
        }
    }

    /// <summary>
    /// Can also be called directly to override one brush, with the same rules as Apply: recolour in
    /// place when possible, otherwise store a new brush.
    /// </summary>
    public static void SetBrushColor(ResourceDictionary resources, string resourceKey, string color)
    {
        // ConvertFromString returns an object. Anything that is not a Color leaves the resource
        // untouched rather than blanking it.
        var converted = MediaColorConverter.ConvertFromString(color);
        if (converted is not MediaColor mediaColor)
        {
            return;
        }

        // Recolouring the existing unfrozen brush keeps its identity, so StaticResource and
        // DynamicResource users of that instance both update. A frozen brush cannot be changed,
        // and neither can a missing entry or a non-brush value, so those fall through to
        // replacement.
        if (resources[resourceKey] is MediaBrush brush && !brush.IsFrozen)
        {
            brush.Color = mediaColor;
            return;
        }

        // A replaced entry reaches DynamicResource references only. A StaticResource that already
        // resolved the old object keeps the old colour.
        resources[resourceKey] = new MediaBrush(mediaColor);
    }
}
