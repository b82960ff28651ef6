// Stand-in for the phone platform's render transforms and plane projection (System.Windows.Media).
// Values are kept; nothing is drawn.
namespace System.Windows.Media
{
    /// <summary>Scales an element.</summary>
    public class ScaleTransform : Transform
    {
        public ScaleTransform()
        {
            this.ScaleX = 1;
            this.ScaleY = 1;
        }

        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
    }

    /// <summary>Moves an element.</summary>
    public class TranslateTransform : Transform
    {
        public double Y { get; set; }
    }

    /// <summary>Turns an element about a centre.</summary>
    public class RotateTransform : Transform
    {
        public double Angle { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    /// <summary>Scale, rotation and translation in one.</summary>
    public class CompositeTransform : Transform
    {
        public CompositeTransform()
        {
            this.ScaleX = 1;
            this.ScaleY = 1;
        }

        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double Rotation { get; set; }
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
    }

    /// <summary>Turns an element in 3-D about its axes.</summary>
    public class PlaneProjection : Projection
    {
        public static readonly DependencyProperty RotationXProperty = DependencyProperty.Register("RotationX", typeof(double), typeof(PlaneProjection), new PropertyMetadata(0.0));
        public static readonly DependencyProperty CenterOfRotationYProperty = DependencyProperty.Register("CenterOfRotationY", typeof(double), typeof(PlaneProjection), new PropertyMetadata(0.5));

        public double RotationX
        {
            get { return (double)this.GetValue(RotationXProperty); }
            set { this.SetValue(RotationXProperty, value); }
        }

        public double RotationY { get; set; }
        public double RotationZ { get; set; }

        public double CenterOfRotationY
        {
            get { return (double)this.GetValue(CenterOfRotationYProperty); }
            set { this.SetValue(CenterOfRotationYProperty, value); }
        }
    }
}
