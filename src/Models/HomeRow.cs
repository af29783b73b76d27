/*
 * Immutable item record: identity, display text, artwork, position seconds, nullable duration,
 * optional extension.
 */
namespace Cyvofen.Windows.Models;

public sealed record HomeRow(
    string ProviderId,
    CatalogueKind Kind,
    string Title,
    string Subtitle,
    string ArtworkUrl,
    int PositionSeconds,
    int? DurationSeconds,
    string? ContainerExtension = null);
