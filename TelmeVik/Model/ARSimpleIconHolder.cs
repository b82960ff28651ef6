/*
 * Looks up icon names by string id in a dictionary, returning DefaultIcon (empty unless set) for
 * any id that was never registered.
 */
using System;
using System.Collections.Generic;

namespace TelmeVik.Model
{
    // The default IconHolder which just maps category to file
    public class ARSimpleIconHolder : IARIconHolder
    {
        public ARSimpleIconHolder()
        {
            this.DefaultIcon = String.Empty;
        }

        public string DefaultIcon { get; set; }

        public void SetIcon(string id, String icon)
        {
            // Indexer assignment adds or replaces, so a repeated id keeps the last icon given.
            this.categoryIconMap[id] = icon;
        }

        public String GetIcon(string id)
        {
            if (this.categoryIconMap.ContainsKey(id))
            {
                return this.categoryIconMap[id];
            }
            else
            {
                return DefaultIcon;
            }
        }

        private Dictionary<string, string> categoryIconMap = new Dictionary<string, string>();
    }
}
