using System.Globalization;
using System.Resources;

namespace EirLibrary.Localization
{
    /// <summary>
    /// The user-facing messages, read by id from the library's Messages resource file.
    /// </summary>
    public static class Message
    {
        private static readonly ResourceManager _resourceManager = new ResourceManager("EirLibrary.Localization.Messages", typeof(Message).Assembly);

        public static string Get(string id)
        {
            return Get(id, CultureInfo.CurrentUICulture);
        }

        public static string Get(string id, CultureInfo culture)
        {
            return _resourceManager.GetString(id, culture);
        }
    }
}
