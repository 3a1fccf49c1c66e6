using System.Threading;
using VPN.Resources;

namespace VPN.Localization
{
    public class LocalizationManager
    {
        /// <summary>
        /// Makes the localized strings follow the thread's UI culture.
        /// </summary>
        public static void UpdateValues()
        {
            Strings.Culture = Thread.CurrentThread.CurrentUICulture;
        }
    }
}
