// Stand-in for the phone platform's animation system (System.Windows.Media.Animation, with
// System.Windows.Duration and PropertyPath). Nothing moves over time: Storyboard.Begin() applies
// each animation's final value where its target and plain property path resolve, then raises
// Completed through the dispatcher. Stop() ends a storyboard before that; values stay as they are.
namespace System.Windows
{
    using System.Globalization;
    using System.Reflection;

    /// <summary>The length of a timeline.</summary>
    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this()
        {
            this.TimeSpan = timeSpan;
        }

        public TimeSpan TimeSpan { get; private set; }

        public static implicit operator Duration(TimeSpan timeSpan)
        {
            return new Duration(timeSpan);
        }
    }

    /// <summary>
    /// The property an animation changes: a dependency property, or a path such as "Opacity",
    /// "(Canvas.Left)" or "(UIElement.RenderTransform).(TranslateTransform.Y)".
    /// </summary>
    public class PropertyPath
    {
        public PropertyPath(string path)
        {
            this.Path = path;
        }

        public PropertyPath(DependencyProperty property)
        {
            this.Property = property;
            this.Path = "(" + property.OwnerType.Name + "." + property.Name + ")";
        }

        public string Path { get; private set; }

        internal DependencyProperty Property { get; private set; }

        /// <summary>Sets the value at the end of the path; does nothing where the path does not resolve.</summary>
        internal void SetValue(object target, double value)
        {
            if (this.Property != null)
            {
                ((DependencyObject)target).SetValue(this.Property, value);
                return;
            }

            int depth = 0, start = 0;
            for (int i = 0; i <= this.Path.Length && target != null; i++)
            {
                char c = i < this.Path.Length ? this.Path[i] : '.';
                depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                if (c == '.' && depth == 0)
                {
                    string step = this.Path.Substring(start, i - start).Trim('(', ')');
                    start = i + 1;
                    target = Step(target, step, i >= this.Path.Length, value);
                }
            }
        }

        /// <summary>Reads "Owner.Name" or "Name" of the object, or, on the last step, sets it.</summary>
        private static object Step(object target, string step, bool last, double value)
        {
            int dot = step.LastIndexOf('.');
            string name = step.Substring(dot + 1);
            DependencyProperty dp = dot < 0 ? null : DependencyProperty.Find(step.Substring(0, dot), name);
            DependencyObject d = target as DependencyObject;
            if (dp != null && d != null)
            {
                if (last)
                {
                    d.SetValue(dp, value);
                }

                return d.GetValue(dp);
            }

            PropertyInfo property = target.GetType().GetProperty(name);
            if (property == null)
            {
                return null;
            }

            if (last)
            {
                property.SetValue(target, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }

            return property.GetValue(target);
        }
    }
}

namespace System.Windows.Media.Animation
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Markup;
    using System.Windows.Xaml;

    /// <summary>Where a storyboard is.</summary>
    public enum ClockState
    {
        Active,
        Filling,
        Stopped
    }

    /// <summary>How often a timeline repeats: once, or forever.</summary>
    public struct RepeatBehavior
    {
        private bool forever;

        public static RepeatBehavior Forever
        {
            get { return new RepeatBehavior { forever = true }; }
        }

        internal bool IsForever
        {
            get { return this.forever; }
        }
    }

    /// <summary>Base of the animations and storyboards.</summary>
    public partial class Timeline
    {
        public event EventHandler Completed;

        public Duration Duration { get; set; }
        public TimeSpan? BeginTime { get; set; }
        public bool AutoReverse { get; set; }
        public RepeatBehavior RepeatBehavior { get; set; }

        /// <summary>The object set by Storyboard.SetTarget.</summary>
        internal DependencyObject Target { get; set; }

        /// <summary>The value the animated property holds at the end, or null for none.</summary>
        internal virtual double? FinalValue
        {
            get { return null; }
        }

        internal virtual void RaiseCompleted()
        {
            if (this.Completed != null)
            {
                this.Completed(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>The children of a storyboard.</summary>
    public class TimelineCollection : Collection<Timeline>
    {
    }

    /// <summary>A group of animations begun and stopped together.</summary>
    [ContentProperty("Children")]
    public class Storyboard : Timeline
    {
        public static readonly DependencyProperty TargetNameProperty = DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard), new PropertyMetadata(null));
        public static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.RegisterAttached("TargetProperty", typeof(PropertyPath), typeof(Storyboard), new PropertyMetadata(null));

        private ClockState state = ClockState.Stopped;
        private int run;

        public Storyboard()
        {
            this.Children = new TimelineCollection();
        }

        public TimelineCollection Children { get; private set; }

        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
            timeline.Target = target;
        }

        public static void SetTargetName(Timeline element, string name)
        {
            element.SetValue(TargetNameProperty, name);
        }

        public static string GetTargetName(Timeline element)
        {
            return (string)element.GetValue(TargetNameProperty);
        }

        public static void SetTargetProperty(Timeline element, PropertyPath path)
        {
            element.SetValue(TargetPropertyProperty, path);
        }

        public static PropertyPath GetTargetProperty(Timeline element)
        {
            return (PropertyPath)element.GetValue(TargetPropertyProperty);
        }

        /// <summary>Applies the final values, then raises Completed through the dispatcher (never when repeating forever).</summary>
        public void Begin()
        {
            int thisRun = ++this.run;
            this.state = ClockState.Active;
            Apply(this, null, null);
            this.Dispatcher.BeginInvoke(() =>
            {
                if (thisRun == this.run && this.state == ClockState.Active && !this.RepeatBehavior.IsForever)
                {
                    this.state = ClockState.Filling;
                    this.RaiseCompleted();
                }
            });
        }

        /// <summary>Ends the storyboard: Completed is not raised for it.</summary>
        public void Stop()
        {
            this.run++;
            this.state = ClockState.Stopped;
        }

        public ClockState GetCurrentState()
        {
            return this.state;
        }

        /// <summary>Children complete before their storyboard.</summary>
        internal override void RaiseCompleted()
        {
            foreach (Timeline child in this.Children.ToList())
            {
                child.RaiseCompleted();
            }

            base.RaiseCompleted();
        }

        /// <summary>A TargetName is looked up in the name scope of the XAML that built the timeline.</summary>
        private static void Apply(Timeline timeline, DependencyObject target, PropertyPath path)
        {
            string name = GetTargetName(timeline);
            target = timeline.Target ?? (name != null ? XamlLoader.NameInScope(timeline, name) as DependencyObject : null) ?? target;
            path = GetTargetProperty(timeline) ?? path;
            Storyboard storyboard = timeline as Storyboard;
            if (storyboard != null)
            {
                foreach (Timeline child in storyboard.Children)
                {
                    Apply(child, target, path);
                }
            }
            else if (timeline.FinalValue.HasValue && target != null && path != null)
            {
                path.SetValue(target, timeline.FinalValue.Value);
            }
        }
    }

    /// <summary>Animates a double from From to To.</summary>
    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }

        internal override double? FinalValue
        {
            get { return this.AutoReverse ? this.From : this.To; }
        }
    }

    /// <summary>The time of a key frame.</summary>
    public struct KeyTime
    {
        public TimeSpan TimeSpan { get; private set; }

        public static implicit operator KeyTime(TimeSpan timeSpan)
        {
            return new KeyTime { TimeSpan = timeSpan };
        }
    }

    /// <summary>A value at a time.</summary>
    public class DoubleKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }
        public double Value { get; set; }
    }

    /// <summary>Base of the easing functions (easing does not change a final value).</summary>
    public class EasingFunctionBase : DependencyObject
    {
        public EasingMode EasingMode { get; set; }
    }

    public enum EasingMode
    {
        EaseOut,
        EaseIn,
        EaseInOut
    }

    /// <summary>Exponential easing.</summary>
    public class ExponentialEase : EasingFunctionBase
    {
        public double Exponent { get; set; }
    }

    /// <summary>A key frame reached with an easing function.</summary>
    public class EasingDoubleKeyFrame : DoubleKeyFrame
    {
        public EasingFunctionBase EasingFunction { get; set; }
    }

    /// <summary>The key frames of an animation.</summary>
    public class DoubleKeyFrameCollection : Collection<DoubleKeyFrame>
    {
    }

    /// <summary>Animates a double through key frames; it ends on the last one.</summary>
    [ContentProperty("KeyFrames")]
    public class DoubleAnimationUsingKeyFrames : Timeline
    {
        public DoubleAnimationUsingKeyFrames()
        {
            this.KeyFrames = new DoubleKeyFrameCollection();
        }

        public DoubleKeyFrameCollection KeyFrames { get; private set; }

        internal override double? FinalValue
        {
            get
            {
                DoubleKeyFrame last = this.KeyFrames.OrderBy(k => k.KeyTime.TimeSpan).LastOrDefault();
                return this.AutoReverse || last == null ? (double?)null : last.Value;
            }
        }
    }
}
