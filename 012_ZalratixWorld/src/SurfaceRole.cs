/*
 * Lists surface roles; None comes first, so a default value is None.
 */
namespace Zalratix.World
{
    public enum SurfaceRole
    {
        None,
        Structure,
        Floor,
        Interactive,
        Hazard,
        Marker,
    }
}
