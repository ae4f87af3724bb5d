using System;
using System.IO;
using System.Net;
using System.Windows.Media.Imaging;
using Utils;
namespace Module.Frontend.Launcher
{
    /// <summary>
    /// Per-program thumbnail cache under "thumbnails" in the working directory, refreshed from a
    /// URL on each call.
    /// </summary>
    public static class ThumbnailImageProvider
    {
        /// <summary>
        /// The callback always fires at least once: with the cached file or the default background.
        /// A second call follows only after a successful download.
        /// </summary>
        public static void GetThumbnail(int programId, string thumbnailUrl, Action<BitmapImage> OnThumbnailReady)
        {
            string localThumbnailPath = $"thumbnails/thumbnail{programId}.png";
            BitmapImage localThumbnail = TryLoadLocalThumbnail(localThumbnailPath);
            if (localThumbnail != null)
            {
                OnThumbnailReady?.Invoke(localThumbnail);
            } else
            {
                OnThumbnailReady?.Invoke(TexturePool.AppDefaultBackground);
            }

            // The folder must exist before the download writes its temp file into it.
            if (!Directory.Exists("thumbnails"))
            {
                Directory.CreateDirectory("thumbnails");
            }

            // Prepare a temporary path for the new thumbnail
            string tempThumbnailPath = $"thumbnails/tempThumbnail{programId}.png";

            // Start async download of the new thumbnail
            using (WebClient client = new WebClient())
            {
                client.DownloadFileCompleted += (s, e) =>
                {
                    if (e.Error != null)
                    {
                        // Download failed, clean up by deleting temp file if it exists
                        if (File.Exists(tempThumbnailPath))
                        {
                            File.Delete(tempThumbnailPath);
                        }
                        return;
                    }

                    // Replace old thumbnail with the new one
                    File.Copy(tempThumbnailPath, localThumbnailPath, true);
                    File.Delete(tempThumbnailPath);

                    // Load the new thumbnail and invoke callback
                    BitmapImage newThumbnail = TryLoadLocalThumbnail(localThumbnailPath);
                    if (newThumbnail != null)
                    {
                        OnThumbnailReady?.Invoke(newThumbnail);
                    }
                };

                try
                {
                    client.DownloadFileAsync(new Uri(thumbnailUrl), tempThumbnailPath);
                }
                catch (Exception)
                {
                    // Handle potential exceptions, like invalid URL
                }
            }
        }

        /// <summary>
        /// Returns null for a missing or undecodable file, so callers fall back to the default
        /// image.
        /// </summary>
        private static BitmapImage TryLoadLocalThumbnail(string filePath)
        {
            BitmapImage image = new BitmapImage();
            try
            {
                using (FileStream stream = File.OpenRead(filePath))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    // Frozen so the image can be passed to another thread's dispatcher.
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
