/*
 * Immutable record pairing an Id with a StartMs to EndMs span; two instances compare equal when
 * all three values match.
 */
namespace TranscribeApp.Desktop.Services;

public sealed record PlayablePart(string Id, long StartMs, long EndMs);
