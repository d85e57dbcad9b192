/*
 * Runs a callback with a localization manager loaded from the "xths" folder beside the executable,
 * named after the current key script's file without its extension, and disposes it afterwards;
 * with no key script the callback never runs.
 */
using System;
using Mirorel.Enterprise.Localization;
using System.IO;

namespace Mirorel.KC501.Studio.Core
{
    public class FunctionLocalizer
    {
        public static void Localize(AppContext context, Action<ILocalizationManager> action)
        {
            if (context.CurrentKeyScript == null)
                return;
            using (var m = LocalizationManagerFactory.CreateInstance(Path.Combine(Localizer.GetExePath(), "xths",Path.GetFileNameWithoutExtension(context.CurrentKeyScript.Path))))
            {
                action(m);
            }            
        }
    }
}
