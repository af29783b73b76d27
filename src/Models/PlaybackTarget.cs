/*
 * Immutable play request: URL, title, kind and provider id, plus nullable extension, subtitle and
 * stream id.
 */
namespace Cyvofen.Windows.Models;

public sealed record PlaybackTarget(
    string Url,
    string Title,
    CatalogueKind Kind,
    string ProviderId,
    string? Extension,
    string? Subtitle = null,
    string? StreamId = null);
