namespace TelmeVik.View
{
    using System;
    using TelmeVik.Model;

    /// <summary>
    /// Event data of a tapped or opened item: the control that shows it (the item is the sender)
    /// </summary>
    public class ItemEventArgs : EventArgs
    {
        /// <summary>
        /// The control that shows the item
        /// </summary>
        public POIItemControl control;

        /// <summary>
        /// Initializes a new instance of the ItemEventArgs class
        /// </summary>
        /// <param name="item">The item, also passed as the event's sender</param>
        /// <param name="control">The control that shows it</param>
        public ItemEventArgs(POIItem item, POIItemControl control)
        {
            this.control = control;
        }
    }
}
