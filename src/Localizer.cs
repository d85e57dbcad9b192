using System;
using System.IO;
using Mirorel.Enterprise.Localization;

namespace Mirorel.KC501.Studio
{
    /// <summary>
    /// The program's own texts, from langs/studio*.json beside the executable, for the current
    /// thread's UI culture.
    /// </summary>
    public static class Localizer
    {
        public static string GetExePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static void Localize(Action<ILocalizationManager> action)
        {
            using (var m = LocalizationManagerFactory.CreateInstance(Path.Combine(GetExePath(), "langs", "studio")))
            {
                action(m);
            }
        }
    }
}
