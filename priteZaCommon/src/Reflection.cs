using System;
using System.Linq;

namespace priteZaCommon
{
    /// <summary>
    /// Copies values between objects by their public properties.
    /// </summary>
    public static class Reflection
    {
        /// <summary>
        /// Sets each public writable property of destination to the value of the same property
        /// of source.
        /// </summary>
        public static void CopyProperties<T>(T source, T destination)
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                property.SetValue(destination, property.GetValue(source));
            }
        }
    }
}
