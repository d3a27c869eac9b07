/*
 * Serves numeric constants and arrays from binary data. The four getters index typed tables that
 * one shared ResourceData instance fills, once, from a manifest resource in the executing
 * assembly. LoadArray rebuilds a typed array from a byte buffer. Both paths pass their source
 * stream through l.ce before reading it with a BinaryReader. Counts and the int and long entries
 * are stored XOR-masked with fixed keys, while floats and doubles are read as stored.
 */
#pragma warning disable
#pragma warning restore
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

internal class ResourceArrayLoader
{
    /// <summary>
    /// If a table's stored count was zero or negative, its field stays null and the getter throws
    /// NullReferenceException; an index outside the table throws IndexOutOfRangeException.
    /// </summary>
    public static int GetInt(int a)
    {
        return ResourceData.Instance.Ints[a];
    }
    public static long GetLong(int a)
    {
        return ResourceData.Instance.Longs[a];
    }
    public static float GetFloat(int a)
    {
        return ResourceData.Instance.Floats[a];
    }
    public static double GetDouble(int a)
    {
        return ResourceData.Instance.Doubles[a];
    }

    /// <summary>
    /// The wrapped stream is disposed once ReadArray returns, so the caller's buffer is only read.
    /// </summary>
    public static Array LoadArray(byte[] a)
    {
        using (Stream c = l.ce(new MemoryStream(a)))
            return ResourceData.ReadArray(c);
    }
    public static string DecodeText()
    {
        // Each character is XORed with 106, walking from the last index down to zero, to produce
        // the name of the manifest resource.
        char[] chars = ")?;\0\u0012".ToCharArray();
        int i = chars.Length;

        while ((i -= 1) >= 0)
            chars[i] = (char)(chars[i] ^ 106);

        return new string(chars);
    }
    private delegate string StringSource();
    private sealed class ResourceData
    {
        private static readonly StringSource nameSource =
            global::ResourceArrayLoader.DecodeText;
        /// <summary>
        /// The static initializer builds this instance on first use of the type, reading all four
        /// tables at once; any read failure surfaces as a TypeInitializationException.
        /// </summary>
        public static readonly ResourceData Instance =
            new ResourceData();
        internal int[] Ints;
        internal long[] Longs;
        internal float[] Floats;
        internal double[] Doubles;
        private ResourceData() => ReadTables(l.ce(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameSource())));

        private void ReadTables(Stream a)
        {
            using (var br = new BinaryReader(a))
            {
                int c;

                // Each block unmasks its count and skips allocation when the count is not
                // positive, leaving the field null. Entries fill from the highest index down, so
                // for a count of 3 the reads land in slots 2, 1 and 0.
                if ((c = br.ReadInt32() ^ 986595234) > 0)
                {
                    Ints = new int[c];

                    while ((c -= 1) >= 0)
                        this.Ints[c] = br.ReadInt32() ^ 564598138;
                }

                if ((c = br.ReadInt32() ^ 185937822) > 0)
                {
                    Longs = new long[c];

                    while ((c -= 1) >= 0)
                        this.Longs[c] = br.ReadInt64() ^ 532780059;
                }

                if ((c = br.ReadInt32() ^ 1613274618) > 0)
                {
                    Floats = new float[c];

                    while ((c -= 1) >= 0)
                        this.Floats[c] = br.ReadSingle();
                }

                // Returning early here still disposes the reader through the using block.
                if ((c = br.ReadInt32() ^ 1124253473) <= 0)
                    return;
                Doubles = new double[c];
                while ((c -= 1) >= 0)
                    this.Doubles[c] = br.ReadDouble();
            }
        }

        internal static Array ReadArray(Stream a)
        {
            using (var br = new BinaryReader(a))
            {
                // The array layout is a masked element count, then a type name, then a kind byte
                // that selects how elements are read.
                int length = br.ReadInt32() ^ 2146803163;
                var typeName = br.ReadString();
                byte kind = br.ReadByte();

                // Kinds 1 and 2 bypass the type name and return byte and char arrays directly.
                if (kind == 1)
                {
                    byte[] bytes = new byte[length];

                    br.Read(bytes, 0, length);

                    return bytes;
                }

                if (kind == 2)
                    return br.ReadChars(length);

                // Type.GetType with throwOnError set throws if the name cannot be resolved.
                Array result = Array.CreateInstance(Type.GetType(typeName, true), length);
                FillArray(kind, result, length, br);

                return result;
            }
        }

        /// <summary>
        /// Kinds 3 to 13 each map to one BinaryReader read; an unknown kind throws
        /// InvalidOperationException, but only if the count is above zero, since an empty loop
        /// never reaches the switch.
        /// </summary>
        private static void FillArray(byte a, Array b, int c, BinaryReader d)
        {
            for (var index = 0; index < c; index++)
            {
                object value;

                switch (a)
                {
                    case 3:
                    value = d.ReadBoolean();
                    break;

                    case 4:
                    value = d.ReadDouble();
                    break;

                    case 5:
                    value = d.ReadInt16();
                    break;

                    case 6:
                    value = d.ReadInt32();
                    break;

                    case 7:
                    value = d.ReadInt64();
                    break;

                    case 8:
                    value = d.ReadSByte();
                    break;

                    case 9:
                    value = d.ReadSingle();
                    break;

                    case 10:
                    value = d.ReadUInt16();
                    break;

                    case 11:
                    value = d.ReadUInt32();
                    break;

                    case 12:
                    value = d.ReadUInt64();
                    break;

                    case 13:
                    value = d.ReadDecimal();
                    break;

                    default:
                    throw new InvalidOperationException();
                }

                // Each value is boxed and then stored through Array.SetValue, because the element
                // type is only known at run time.
                b.SetValue(value, index);
            }
        }
    }
}
