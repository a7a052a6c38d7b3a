/*
 * Holds optional display order, category and advanced flag for a setting.
 */
namespace CloudShadows
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public string Category;
        public bool? IsAdvanced;
    }
}
