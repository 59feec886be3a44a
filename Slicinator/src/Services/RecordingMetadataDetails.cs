/*
 * Bundles what is read back for a recording: its interactions, plus optional audio path,
 * transcript segments and slide notes.
 */
using ScreenRecording.Metadata;
using Slicinator.Models;

namespace Slicinator.Services;

public sealed record RecordingMetadataDetails(
    IReadOnlyList<RecordedInteraction> Interactions,
    string? AudioPath = null,
    IReadOnlyList<ScreenRecordingTranscriptSegment>? Transcript = null,
    IReadOnlyList<ScreenRecordingSlideNote>? SlideNotes = null);
