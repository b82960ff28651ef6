namespace Microsoft.Phone.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// CustomSeparator class used to draw a horizontal line used to divide ceratin elements for example CustomSeparators in CustomContextMenu.
    /// </summary>
    public class CustomSeparator : Control
    {

        public CustomSeparator()
        {
            // Makes the theme style keyed by this type supply the control's template.
            DefaultStyleKey = typeof(CustomSeparator);
        }

    }
}
