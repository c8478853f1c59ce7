/*
 * The kind of playback; None means nothing is playing.
 */
namespace NorriVik.Core.Player;

public enum PlayMode
{
    None,
    Live,
    Vod,
    Archive,
}
