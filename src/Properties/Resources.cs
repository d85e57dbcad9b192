using System.Globalization;
using System.IO;

namespace Mirorel.KC501.Studio.Properties
{
    /// <summary>
    /// The function and image configs, embedded in the program from functions.json and imgs.json.
    /// </summary>
    internal class Resources
    {
        internal static CultureInfo Culture { get; set; }

        internal static string functions
        {
            get { return Read("functions.json"); }
        }

        internal static string imgs
        {
            get { return Read("imgs.json"); }
        }

        private static string Read(string name)
        {
            using (var reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream(name)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
