namespace TACLibrary.Config
{
    /// <summary>Settings a viewer keeps; nothing in this tab reads them back, so none are stored.</summary>
    public class ViewerSetting
    {
        public void Set(string key, object value)
        {
        }
    }

    public class TableViewSetting
    {
    }
}
