/*
 * Renders a UI element into a 336×336 JPEG in isolated storage and returns an isostore: URI to it,
 * the form tile image properties take. The file name comes from id and type, so each call
 * overwrites the previous image for that tile side; any exception yields null.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CityLensLiveTilesAgent
{
    public static class Utilities
    {
        public enum TileType { Front, Back };

        public static Uri Control2JpegUri(FrameworkElement element, string id, TileType type)
        {
            try
            {
                // Measure and Arrange give the element a layout before Render, since an element
                // outside the visual tree is not laid out otherwise.
                element.Measure(new Size(336, 336));
                element.Arrange(new Rect(0, 0, 336, 336));
                WriteableBitmap bitmap = new WriteableBitmap(336, 336);
                bitmap.Render(element, null);
                bitmap.Invalidate();

                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    string filename = string.Format("/Shared/ShellContent/tile{0}_{1}.jpg", id, type.ToString());
                    // /Shared/ShellContent is the isolated storage folder from which tile images
                    // can be loaded.
                    if (!isoFile.DirectoryExists("/Shared/ShellContent"))
                    {
                        isoFile.CreateDirectory("/Shared/ShellContent");
                    }
                    using (var imageFile = isoFile.OpenFile(filename, FileMode.Create))
                    {
                        bitmap.SaveJpeg(imageFile, 336, 336, 0, 100);
                    }
                    return new Uri("isostore:" + filename, UriKind.Absolute);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
