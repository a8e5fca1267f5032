/*
 * Lists the two ways a disk can be drawn.
 */
namespace GalacticDisk
{
    public enum DiskRenderMode
    {
        Particles = 0,
        Volumetric = 1,
    }
}
