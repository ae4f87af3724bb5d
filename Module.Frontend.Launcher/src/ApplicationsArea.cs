/*
 * Holds an area's X, Y, W, H and orientation; defaults are 0, 0, 1, 1 and vertical.
 */
namespace Module.Frontend.Launcher
{
    internal class ApplicationsArea
    {
        public float X = 0f;
        public float Y = 0f;
        public float W = 1f;
        public float H = 1f;
        public AreaOrientation Orientation = AreaOrientation.Vertical;
    }
}
