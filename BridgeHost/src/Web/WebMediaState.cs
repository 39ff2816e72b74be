/*
 * Carries one page's media details as an immutable record: title, artist, art, play state and skip
 * availability.
 */
namespace Bridge.Host.Web;

internal sealed record WebMediaState(
    string PageId,
    string Name,
    bool IsMusic,
    string Title,
    string Artist,
    string Art,
    bool Playing,
    bool CanPrevious,
    bool CanNext,
    long StartedAt);
