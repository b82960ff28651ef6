// Stand-in for the phone's Start tiles (Microsoft.Phone.Shell ShellTile, StandardTileData) and
// for rendering an element into a tile image (WriteableBitmap). Plain, no rendering: a rendered
// image file is a placeholder JPEG that carries the texts of the rendered element tree, which the
// host (the phone program or a test) reads back to show a tile.
namespace Microsoft.Phone.Shell
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Phone.Scheduler;

    /// <summary>What a tile shows; on an update, unset (null) values leave the tile's own.</summary>
    public class StandardTileData
    {
        public string Title { get; set; }
        public int? Count { get; set; }
        public Uri BackgroundImage { get; set; }
        public string BackTitle { get; set; }
        public Uri BackBackgroundImage { get; set; }
    }

    /// <summary>A tile on Start; the first of ActiveTiles is the application's own.</summary>
    public class ShellTile
    {
        private static readonly List<ShellTile> tiles = new List<ShellTile> { new ShellTile(new Uri("/", UriKind.Relative)) };

        private ShellTile(Uri navigationUri)
        {
            this.NavigationUri = navigationUri;
            this.Data = new StandardTileData();
        }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get
            {
                lock (tiles)
                {
                    return tiles.ToArray();
                }
            }
        }

        public Uri NavigationUri { get; private set; }

        /// <summary>Host: what the tile shows.</summary>
        public StandardTileData Data { get; private set; }

        /// <summary>Pins a tile that opens the application at the URI; refused when a tile of that URI is pinned.</summary>
        public static void Create(Uri navigationUri, StandardTileData initialData)
        {
            ShellTile tile = new ShellTile(navigationUri);
            tile.Merge(initialData);
            lock (tiles)
            {
                if (tiles.Exists(t => t.NavigationUri == navigationUri))
                {
                    throw new InvalidOperationException("A tile with this navigation URI is already pinned.");
                }

                tiles.Add(tile);
            }
        }

        /// <summary>Changes what the tile shows; lost when it comes from an agent that the OS has ended.</summary>
        public void Update(StandardTileData data)
        {
            if (!ScheduledTaskAgent.Ended)
            {
                this.Merge(data);
            }
        }

        public void Delete()
        {
            lock (tiles)
            {
                tiles.Remove(this);
            }
        }

        private void Merge(StandardTileData data)
        {
            this.Data = new StandardTileData
            {
                Title = data.Title ?? this.Data.Title,
                Count = data.Count ?? this.Data.Count,
                BackgroundImage = data.BackgroundImage ?? this.Data.BackgroundImage,
                BackTitle = data.BackTitle ?? this.Data.BackTitle,
                BackBackgroundImage = data.BackBackgroundImage ?? this.Data.BackBackgroundImage
            };
        }
    }
}

namespace System.Windows
{
    /// <summary>A rectangle: position and size.</summary>
    public struct Rect
    {
        public Rect(double x, double y, double width, double height) : this()
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>Layout calls; no layout is computed.</summary>
    public partial class UIElement
    {
        public void Measure(Size availableSize)
        {
        }

        public void Arrange(Rect finalRect)
        {
        }
    }
}

namespace System.Windows.Media.Imaging
{
    using System.Collections.Generic;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Text;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Xaml;

    /// <summary>
    /// A bitmap that elements are rendered into. Plain: it keeps the texts of the rendered trees,
    /// and SaveJpeg writes a placeholder JPEG (no picture) whose comment holds those texts.
    /// </summary>
    public class WriteableBitmap : BitmapSource
    {
        private readonly List<string> texts = new List<string>();

        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
        }

        /// <summary>Keeps the texts of the element's tree, in tree order.</summary>
        public void Render(UIElement element, Transform transform)
        {
            TextBlock textBlock = element as TextBlock;
            if (textBlock != null && !string.IsNullOrEmpty(textBlock.Text))
            {
                this.texts.Add(textBlock.Text);
            }

            if (element is FrameworkElement)
            {
                foreach (FrameworkElement child in XamlLoader.ChildrenOf((FrameworkElement)element))
                {
                    this.Render(child, transform);
                }
            }
        }

        public void Invalidate()
        {
        }

        /// <summary>Writes the placeholder JPEG: start, a comment with the texts (one a line), end.</summary>
        public void SaveJpeg(Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            byte[] comment = Encoding.UTF8.GetBytes(string.Join("\n", this.texts));
            targetStream.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xFE, (byte)((comment.Length + 2) >> 8), (byte)(comment.Length + 2) }, 0, 6);
            targetStream.Write(comment, 0, comment.Length);
            targetStream.Write(new byte[] { 0xFF, 0xD9 }, 0, 2);
        }

        /// <summary>Host: the texts rendered into the image file at an "isostore:" URI saved by SaveJpeg.</summary>
        public static string[] TextsOf(Uri image)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream file = store.OpenFile(image.OriginalString.Substring("isostore:".Length), FileMode.Open))
            {
                byte[] bytes = new byte[file.Length];
                file.ReadExactly(bytes, 0, bytes.Length);
                string comment = Encoding.UTF8.GetString(bytes, 6, (bytes[4] << 8) + bytes[5] - 2);
                return comment.Length == 0 ? new string[0] : comment.Split('\n');
            }
        }
    }
}
