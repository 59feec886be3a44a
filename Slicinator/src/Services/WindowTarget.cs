namespace Slicinator.Services;

/// <summary>
/// A top-level window that can be recorded, by its handle and title.
/// </summary>
public sealed record WindowTarget(IntPtr Handle, string Title);
