/*
 * Serves numeric constants and whole arrays read from binary data. ArrayStore loads four numeric
 * arrays once, in its static constructor, from an embedded resource whose name DecodeBlobName
 * builds. The four getters then index into those arrays. DeserializeArray reads one tagged array
 * from a byte buffer. Any first use of ArrayStore, including through DeserializeArray, loads the
 * resource first. A failure there resurfaces as a TypeInitializationException on later uses.
 */
using System;
using System.IO;
using System.Reflection;

internal class ArrayBlobs
{
    /// <summary>
    /// The getters index straight into the loaded arrays, so a bad index throws
    /// IndexOutOfRangeException. A section whose stored count was not positive leaves its array
    /// null, and reading from it throws NullReferenceException.
    /// </summary>
    public static int GetInt32(int index)
    {
        return ArrayStore.Instance.int32Values[index];
    }

    public static long GetInt64(int index)
    {
        return ArrayStore.Instance.int64Values[index];
    }

    public static float GetSingle(int index)
    {
        return ArrayStore.Instance.singleValues[index];
    }

    public static double GetDouble(int index)
    {
        return ArrayStore.Instance.doubleValues[index];
    }

    /// <summary>
    /// The finally disposes the wrapped stream even when ReadArray throws.
    /// </summary>
    public static Array DeserializeArray(byte[] data)
    {
        var st = StreamWrapper.ex(new MemoryStream(data));
        try
        {
            return ArrayStore.ReadArray(st);
        }
        finally
        {
            if (st != null) st.Dispose();
        }
    }

    /// <summary>
    /// XORs each character with 155, from the last to the first.
    /// </summary>
    public static string DecodeBlobName()
    {
        char[] chars = "óÕùÞÓ".ToCharArray();
        int i = chars.Length;
        while (--i >= 0) chars[i] = (char)(chars[i] ^ 155);
        return new string(chars);
    }

    private sealed class ArrayStore
    {
        private static readonly BlobNameGetter blobNameGetter;

        public static readonly ArrayStore Instance;

        internal int[] int32Values;
        internal long[] int64Values;
        internal float[] singleValues;
        internal double[] doubleValues;
        /// <summary>
        /// The order matters: the name getter must be set before Instance is built, because the
        /// private constructor calls it.
        /// </summary>
        static ArrayStore()
        {
            blobNameGetter = new BlobNameGetter(DecodeBlobName);
            Instance = new ArrayStore();
        }

        private ArrayStore()
        {
            var st = StreamWrapper.ex(Assembly.GetExecutingAssembly().GetManifestResourceStream(blobNameGetter.Invoke()));
            Load(st);
        }

        /// <summary>
        /// Reads four sections in turn: ints, longs, floats and doubles. Each section starts with a
        /// count XORed with its own constant. The ints and longs are also XORed with a per-section
        /// key, while floats and doubles are stored plain.
        /// </summary>
        private void Load(Stream stream)
        {
            int l;
            var br = new BinaryReader(stream);

            if ((l = br.ReadInt32() ^ 1290314305) > 0)
            {
                int32Values = new int[l];
                // Filling runs downward, so with a count of 3 the first value read lands at index
                // 2 and the last at index 0.
                while ((l -= 1) >= 0)
                    int32Values[l] = br.ReadInt32() ^ 978753435;
            }

            if ((l = br.ReadInt32() ^ 547268223) > 0)
            {
                int64Values = new long[l];
                while ((l -= 1) >= 0) int64Values[l] = br.ReadInt64() ^ 1646800422L;
            }

            if ((l = br.ReadInt32() ^ 1937414453) > 0)
            {
                singleValues = new float[l];
                while ((l -= 1) >= 0)
                    singleValues[l] = br.ReadSingle();
            }

            if ((l = br.ReadInt32() ^ 268705319) > 0)
            {
                doubleValues = new double[l];
                while ((l -= 1) >= 0)
                    doubleValues[l] = br.ReadDouble();
            }
        }

        /// <summary>
        /// The layout is a count XORed with a constant, a type name, then a type-code byte. Code 1
        /// returns raw bytes and code 2 returns characters, and both ignore the type name. Any
        /// other code builds an array of the named type, and Type.GetType throws if that name
        /// cannot be resolved.
        /// </summary>
        internal static Array ReadArray(Stream stream)
        {
            BinaryReader br;
            int l, tc;
            byte[] bArr;
            string str;
            br = new BinaryReader(stream);
            l = br.ReadInt32() ^ 1249292868;
            str = br.ReadString();
            tc = br.ReadByte();
            if (tc == 1)
            {
                bArr = new byte[l];
                br.Read(bArr, 0, l);
                return bArr;
            }

            if (tc == 2)
                return br.ReadChars(l);

            Array arr = Array.CreateInstance(Type.GetType(str, true), l);
            FillArray((byte)tc, arr, l, br);
            return arr;
        }

        /// <summary>
        /// Reads count elements with the reader method for the type code, from 3 (Boolean) to 13
        /// (Decimal). SetValue stores each boxed value, so it must fit the array's element type. An
        /// unknown code throws at the first element, so a count of 0 never throws.
        /// </summary>
        private static void FillArray(byte typeCode, Array array, int count, BinaryReader reader)
        {
            for (int i = 0; i < count; ++i)
            {
                object value;
                switch (typeCode)
                {
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                    default:
                        throw new InvalidOperationException();
                }

                array.SetValue(value, i);
            }
        }
    }

    private delegate string BlobNameGetter();
}
