namespace Slicinator.Models;

/// <summary>
/// Corporate is no longer offered; stored values are read back as Custom.
/// </summary>
public enum ExportSlideTheme
{
    Dark,
    Light,
    Corporate,
    Custom
}
