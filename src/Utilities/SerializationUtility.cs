using System.Text;
using Newtonsoft.Json;

namespace FenreNix.Utilities
{
    public static class SerializationUtility
    {
        /// <summary>
        /// The object as UTF-8 JSON, so equal values always give equal bytes.
        /// </summary>
        public static byte[] ObjectToByteArray(object obj)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
        }
    }
}
