// Stand-in for the phone platform's shapes (System.Windows.Shapes): fill, stroke and the line's
// end points are kept; nothing is drawn.
namespace System.Windows.Shapes
{
    using System.Windows.Media;

    /// <summary>Base of the shapes.</summary>
    public class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    /// <summary>A straight line from (X1, Y1) to (X2, Y2).</summary>
    public class Line : Shape
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
    }

    /// <summary>A rectangle.</summary>
    public class Rectangle : Shape
    {
    }
}
