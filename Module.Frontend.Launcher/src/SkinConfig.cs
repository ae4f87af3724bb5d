/*
 * Holds skin settings: a background string, two display flags that default true, and an
 * applications area.
 */
namespace Module.Frontend.Launcher
{
    internal class SkinConfig
    {
        public string Background;
        public bool ShowAdvancedInfo = true;
        public bool ShowName = true;
        public ApplicationsArea ApplicationsArea = new ApplicationsArea();
    }
}
