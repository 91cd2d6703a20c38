/*
 * Marks a segment as final or live; TranscriptSegmentView styles the two differently.
 */
namespace TranscribeApp.Desktop.Controls;

public enum SegmentKind { Final, Live }
