using System.Collections.Generic;

namespace TACLibrary.Config
{
    /// <summary>Named values a viewer keeps for itself.</summary>
    public class ViewerSetting
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Set(string key, object value)
        {
            _values[key] = value;
        }
    }

    /// <summary>The saved layout of one table view.</summary>
    public class TableViewSetting
    {
    }
}
