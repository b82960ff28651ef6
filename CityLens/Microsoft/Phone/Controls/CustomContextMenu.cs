namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// The context menu of a category tile: a toolkit context menu that CustomContextMenuService
    /// attaches to its owner, opened by a hold on the owner.
    /// </summary>
    public class CustomContextMenu : ContextMenu
    {
    }
}
