using System.IO;
using System.Runtime.Serialization;

namespace priteZaCommon
{
    internal static class tester
    {
        /// <summary>
        /// A serializer round-trip returns a copy and throws if T cannot be written or read by
        /// DataContractSerializer.
        /// </summary>
        public static T CheckCanSerialize<T>(this T returnValue)
        {
            var dcs = new DataContractSerializer(typeof(T));
            byte[] source;
            using (var memorySteam = new MemoryStream())
            {
                dcs.WriteObject(memorySteam, returnValue);
                source = memorySteam.ToArray();
            }
            using (var dest = new MemoryStream(source))
                return (T)dcs.ReadObject(dest);
        }
    }
}
