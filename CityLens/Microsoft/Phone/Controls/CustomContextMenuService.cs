namespace Microsoft.Phone.Controls
{
    using System;
    using System.Windows;

    /// <summary>
    /// Provides the attached properties with which to a specify a ContextMenu for an element.
    /// </summary>
    public static class CustomContextMenuService
    {
        /// <summary>
        /// Identifies the CustomContextMenuService CustomContextMenu attached property.
        /// </summary>
        /// <remarks>This field is read-only.</remarks>
        public static readonly DependencyProperty ContextMenuProperty =
            DependencyProperty.RegisterAttached(
                "CustomContextMenu",
                typeof(CustomContextMenu),
                typeof(CustomContextMenuService),
                new PropertyMetadata(null, OnContextMenuChanged));


        /// <summary>
        /// Gets a context menu from an element.
        /// </summary>
        /// <param name="element">The element whose context menu should be retrieved.</param>
        /// <returns>The element's custom context menu if one is found, or else null.</returns>        
        public static CustomContextMenu GetContextMenu(DependencyObject element)
        {
            // A null element is an error; a null return only means no menu is attached.
            if (null == element)
            {
                throw new ArgumentNullException("element");
            }

            return (CustomContextMenu)element.GetValue(ContextMenuProperty);
        }

        /// <summary>
        /// Sets a context menu on an element.
        /// </summary>
        /// <param name="element">The parent element.</param>
        /// <param name="value">The context menu to set.</param>
        public static void SetContextMenu(DependencyObject element, CustomContextMenu value)
        {
            if (null == element)
            {
                throw new ArgumentNullException("element");
            }

            // Setting null detaches the menu: the change handler then clears the old menu's owner.
            element.SetValue(ContextMenuProperty, value);
        }


        /// <summary>
        /// ContextMenuProperty property changed handler
        /// </summary>
        /// <param name="o">Element whose ContextMenuProperty was changed.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnContextMenuChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = o as FrameworkElement;
            // Owner is only maintained for FrameworkElements; on other objects the menu is stored
            // but never gets an owner.
            if (null != element)
            {
                CustomContextMenu oldMenu = e.OldValue as CustomContextMenu;
                if (null != oldMenu)
                {
                    // Release the replaced menu first so it no longer points at this element.
                    oldMenu.Owner = null;
                }

                CustomContextMenu newMenu = e.NewValue as CustomContextMenu;
                if (null != newMenu)
                {
                    newMenu.Owner = element;
                }
            }
        }
    }
}
