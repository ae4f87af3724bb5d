/*
 * Loads a fixed set of PNG textures into shared static BitmapImage fields. Until Init runs, every
 * field is null.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;

namespace Module.Frontend.Launcher
{
    public class TexturePool
    {
        public static BitmapImage Logo, ConnectingIco, ConnectedIco, DisconnectedIco, SettingsIco, QuitButton;
        public static BitmapImage AppDefaultBackground;
        public static BitmapImage AutoCorner;

        public static void Init()
        {
            Logo = LoadImage("Logo Lanvarix Primary White 0.5x");
            ConnectingIco = LoadImage("connectingIco");
            ConnectedIco = LoadImage("connectedIco");
            DisconnectedIco = LoadImage("notConnectedIco");
            SettingsIco = LoadImage("settingsIco");
            QuitButton = LoadImage("quitButton");
            AppDefaultBackground = LoadImage("appDefaultBackgroundLanvarix");
            AutoCorner = LoadImage("autoCorner");
        }

        /// <summary>
        /// The path is relative to the working directory. OnLoad caching reads the whole image
        /// during EndInit, so the stream can be released afterwards, and Freeze allows use from any
        /// thread.
        /// </summary>
        private static BitmapImage LoadImage(string textureName)
        {
            BitmapImage image = new BitmapImage();
            try
            {
                FileStream stream = File.OpenRead("../../data/textures/" + textureName + ".png");
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                stream.Dispose();
                stream.Close();
            }
            catch (System.Exception e)
            {
                // On failure the error is traced, and the method still returns a non-null
                // BitmapImage that holds no loaded image.
                Trace.TraceError(e.ToString());
            }

            return image;
        }
    }
}
