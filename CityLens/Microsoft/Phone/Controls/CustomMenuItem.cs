namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// An item of a CustomContextMenu: a header, a tag and a Click.
    /// </summary>
    public class CustomMenuItem : MenuItem
    {
    }
}
