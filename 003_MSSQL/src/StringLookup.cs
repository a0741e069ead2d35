/*
 * Returns strings by integer id from a table that StringTable reads once from an embedded
 * resource. The resource is named by XorDecode(0). Lookup throws KeyNotFoundException for an
 * unknown id.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringLookup
{
    public static string GetString(int id)
    {
        return StringTable.Instance.Lookup(id);
    }

    public static string XorDecode(int id)
    {
        char[] chars = "\t\u0015\u001B31".ToCharArray();
        int i = chars.Length;
        while (--i >= 0)
            chars[i] = (char)(chars[i] ^ 99 ^ id);
        return new string(chars);
    }

    private sealed class StringTable
    {
        private static readonly LookupDelegate resourceNameGetter;

        public static readonly StringTable Instance;

        private Dictionary<int, string> strings;

        static StringTable()
        {
            resourceNameGetter = new LookupDelegate(XorDecode);
            Instance = new StringTable();
        }

        private StringTable()
        {
            var fs = StreamWrapper.ex(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameGetter.Invoke(0)));
            long length = fs.Length;
            var br = new BinaryReader(fs);
            strings = new Dictionary<int, string>();
            // The key is read before ReadString advances the stream, and + binds tighter than ^.
            // So a string at offset 0 gets key (0 + 23) ^ 9868 = 9883.
            while (fs.Position < length)
                strings.Add((int)fs.Position + 23 ^ 9868, br.ReadString());
        }

        public string Lookup(int id)
        {
            return strings[id];
        }
    }

    private delegate string LookupDelegate(int id);
}
