/*
 * Round-trips a value through DataContractSerializer, so a type that cannot be serialized fails
 * here with an exception.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace quaviRel
{
	static class SerializationCheck
	{
		public static T CheckCanSerialize<T>(this T returnValue)
		{
			DataContractSerializer s = new DataContractSerializer(typeof(T));
			byte[] data;
			using (MemoryStream stream = new MemoryStream())
			{
				s.WriteObject(stream, returnValue);
				data = stream.ToArray();
			}
			using (MemoryStream stream = new MemoryStream(data))
			{
				// The caller receives this new deserialized instance, not the argument passed in.
				var result = (T)s.ReadObject(stream);
				return result;
			}
		}
	}
}
