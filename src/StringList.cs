using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Devices
{
    /// <summary>
    /// Splits a double-null-terminated UTF-16 list; the first empty string ends it.
    /// </summary>
    internal static class StringList
    {
        public static string[] ToArray(IntPtr list)
        {
            var strings = new List<string>();
            for (var s = Marshal.PtrToStringUni(list); s.Length > 0; s = Marshal.PtrToStringUni(list))
            {
                strings.Add(s);
                list += (s.Length + 1) * sizeof(char);
            }
            return strings.ToArray();
        }

        public static string[] ToArray(char[] list)
        {
            return new string(list).Split('\0').TakeWhile(s => s.Length > 0).ToArray();
        }
    }
}
