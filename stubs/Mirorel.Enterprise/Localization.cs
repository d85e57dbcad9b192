// Stand-in for the maker's helper library (Mirorel.Enterprise.Localization and Mirorel.File):
// JSON text files chosen by the UI culture, and zlib inflation, written from the program's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Newtonsoft.Json;

namespace Mirorel.Enterprise.Localization
{
    public interface ILocalizationManager : IDisposable
    {
        string Text(string id);
    }

    public static class LocalizationManagerFactory
    {
        /// <summary>
        /// Reads &lt;basePath&gt;_&lt;culture&gt;.json, else &lt;basePath&gt;_&lt;language&gt;.json, else
        /// &lt;basePath&gt;.json, for the current thread's UI culture.
        /// </summary>
        public static ILocalizationManager CreateInstance(string basePath)
        {
            string culture = Thread.CurrentThread.CurrentUICulture.Name;
            foreach (string suffix in new[] { "_" + culture, "_" + culture.Split('-')[0], "" })
            {
                string path = basePath + suffix + ".json";
                if (System.IO.File.Exists(path))
                {
                    return new JsonLocalizationManager(JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(path)));
                }
            }
            return new JsonLocalizationManager(new Dictionary<string, string>());
        }

        private class JsonLocalizationManager : ILocalizationManager
        {
            private readonly Dictionary<string, string> texts;

            public JsonLocalizationManager(Dictionary<string, string> texts)
            {
                this.texts = texts;
            }

            public string Text(string id)
            {
                string text;
                return id != null && texts.TryGetValue(id, out text) ? text : id;
            }

            public void Dispose()
            {
            }
        }
    }
}

namespace Mirorel.File
{
    public class ZlibHelper
    {
        public static readonly ZlibHelper Default = new ZlibHelper();

        /// <summary>
        /// Inflates zlib data (2-byte header, deflate, Adler-32); null when it is not zlib.
        /// </summary>
        public byte[] ZlibDecompress(byte[] data, int offset, int count)
        {
            if (data == null || count < 6 || (data[offset] & 0x0F) != 8 || ((data[offset] << 8) | data[offset + 1]) % 31 != 0)
            {
                return null;
            }
            try
            {
                using (var input = new MemoryStream(data, offset + 2, count - 6))
                using (var inflater = new DeflateStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    inflater.CopyTo(output);
                    return output.ToArray();
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }
    }
}
