using System;
using System.IO;
using System.Net;
using System.Windows.Media.Imaging;
namespace Module.Frontend.Launcher
{
    /// <summary>
    /// Loads a background from a fixed file in the working directory, then refreshes it from a URL,
    /// overwriting that file.
    /// </summary>
    public static class BackgroundImageProvider
    {
        /// <summary>
        /// The callback can run twice: once with the cached file, which may be null if none exists,
        /// and once more only if the download succeeds and loads.
        /// </summary>
        public static void GetBackground(string backgroundUrl, Action<BitmapImage> OnBackgroundReady)
        {
            string localBackgroundPath = "background.png";
            BitmapImage localThumbnail = TryLoadLocalBackground(localBackgroundPath);
            OnBackgroundReady?.Invoke(localThumbnail);

            // Prepare a temporary path for the new background
            string tempBackgroundPath = "tempBackground.png";

            // Start async download of the new background
            using (WebClient client = new WebClient())
            {
                // The completion handler is attached before the download starts so it cannot miss
                // the event; it deletes a partial temp file on error.
                client.DownloadFileCompleted += (s, e) =>
                {
                    if (e.Error != null)
                    {
                        // Download failed, clean up by deleting temp file if it exists
                        if (File.Exists(tempBackgroundPath))
                        {
                            File.Delete(tempBackgroundPath);
                        }
                        return;
                    }

                    // Replace old background with the new one
                    File.Copy(tempBackgroundPath, localBackgroundPath, true);
                    File.Delete(tempBackgroundPath);

                    // Load the new background and invoke callback
                    BitmapImage newBackground = TryLoadLocalBackground(localBackgroundPath);
                    if (newBackground != null)
                    {
                        OnBackgroundReady?.Invoke(newBackground);
                    }
                };

                try
                {
                    client.DownloadFileAsync(new Uri(backgroundUrl), tempBackgroundPath);
                }
                catch (Exception)
                {
                    // Handle potential exceptions, like invalid URL
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the file is missing or not a readable image.
        /// </summary>
        private static BitmapImage TryLoadLocalBackground(string filePath)
        {
            BitmapImage image = new BitmapImage();
            try
            {
                using (FileStream stream = File.OpenRead(filePath))
                {
                    image.BeginInit();
                    // OnLoad decodes the whole image before the stream closes, so the file is not
                    // held open.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();  // Allow for cross-thread access
                }
            }
            catch (Exception)
            {
                image = null;  // Return null if there was an error loading the image
            }
            return image;
        }
    }
}
