// Stand-in for the phone platform's media types (System.Windows.Media): named colours, font
// families, image stretch modes and the element tree's parent lookup. Nothing is drawn.
namespace System.Windows.Media
{
    /// <summary>The named colours (also the colour names of XAML attributes).</summary>
    public static class Colors
    {
        public static Color Black
        {
            get { return Color.FromArgb(255, 0, 0, 0); }
        }

        public static Color White
        {
            get { return Color.FromArgb(255, 255, 255, 255); }
        }

        public static Color Red
        {
            get { return Color.FromArgb(255, 255, 0, 0); }
        }

        public static Color Gray
        {
            get { return Color.FromArgb(255, 128, 128, 128); }
        }

        public static Color Transparent
        {
            get { return Color.FromArgb(0, 255, 255, 255); }
        }
    }

    /// <summary>A font family (not used to draw).</summary>
    public class FontFamily
    {
        public FontFamily(string familyName)
        {
        }
    }

    /// <summary>How an image fills its box.</summary>
    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    /// <summary>Walks the element tree.</summary>
    public static class VisualTreeHelper
    {
        /// <summary>The element that holds this one, or null.</summary>
        public static DependencyObject GetParent(DependencyObject reference)
        {
            FrameworkElement fe = reference as FrameworkElement;
            return fe == null ? null : fe.Parent;
        }
    }
}
