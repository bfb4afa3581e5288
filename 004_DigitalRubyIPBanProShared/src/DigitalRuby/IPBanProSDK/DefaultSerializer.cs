using System;
using System.IO;
using System.IO.Compression;
using System.Text;

using Newtonsoft.Json;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Json (Newtonsoft.Json) text in UTF-8, gzip compressed. Object members of an object typed
    /// property come back as JObject / JArray, strings and numbers as themselves.
    /// </summary>
    public class DefaultSerializer : ISerializer
    {
        /// <summary>
        /// Shared instance
        /// </summary>
        public static ISerializer Instance { get; } = new DefaultSerializer();

        /// <inheritdoc />
        public string Description => "json-gzip";

        /// <inheritdoc />
        public byte[] Serialize(object obj)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
            using MemoryStream ms = new MemoryStream();
            using (GZipStream zip = new GZipStream(ms, CompressionLevel.Fastest))
            {
                zip.Write(json, 0, json.Length);
            }
            return ms.ToArray();
        }

        /// <inheritdoc />
        public object Deserialize(byte[] data, Type type)
        {
            using GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using StreamReader reader = new StreamReader(zip, Encoding.UTF8);
            return JsonConvert.DeserializeObject(reader.ReadToEnd(), type);
        }
    }
}
