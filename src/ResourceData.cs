/*
 * Loads typed constant tables from an embedded assembly resource once, on first use, and serves
 * them by index. It also rebuilds primitive arrays from byte buffers. The resource name comes from
 * DecodeString through a delegate, and the stream passes through l.ce. Load then reads four
 * count-prefixed sections of ints, longs, floats and doubles into one shared ResourceStore
 * instance. Deserialize wraps a byte buffer in a stream and hands it to ReadArray, which picks a
 * reader by a kind byte.
 */
using System;
using System.IO;
using System.Reflection;

internal class ResourceData
{
	private delegate string NameProvider();

	private sealed class ResourceStore
	{
		private static readonly ResourceData.NameProvider ResourceNameProvider;

		public static readonly ResourceData.ResourceStore Instance;
		internal int[] Ints;
		internal long[] Longs;
		internal float[] Floats;
		internal double[] Doubles;

		/// <summary>
		/// The delegate must be assigned before Instance is built, because the private constructor
		/// invokes it to find the resource name.
		/// </summary>
		static ResourceStore()
		{
			ResourceNameProvider = new ResourceData.NameProvider(global::ResourceData.DecodeString);
			Instance = new ResourceData.ResourceStore();
		}

		private ResourceStore()
		{
			Stream stream = l.ce(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceNameProvider.Invoke()));
			this.Load(stream);
		}

		private void Load(Stream input)
		{
			BinaryReader reader = new BinaryReader(input);

			// Each section starts with an XOR-masked count. A count of zero or less leaves that
			// array null, so the matching getter then throws.
			int count = reader.ReadInt32() ^ (-1068304797 ^ -387545750);
			if (count > 0)
			{
				this.Ints = new int[count];
				// Filling runs backwards: for a count of 3 the loop writes index 2, then 1, then
				// 0.
				while (--count >= 0)
				{
					this.Ints[count] = reader.ReadInt32() ^ 1091650475;
				}
			}

			count = reader.ReadInt32() ^ unchecked((-1323151105 ^ -146045827) + 482534702);
			if (count > 0)
			{
				this.Longs = new long[count];
				while (--count >= 0)
				{
					// The positive int mask widens to long with zero upper bits, so only the low
					// 32 bits of each value are flipped.
					this.Longs[count] = reader.ReadInt64() ^ 980495959;
				}
			}

			count = reader.ReadInt32() ^ (-493555943 ^ -426077318);
			if (count > 0)
			{
				this.Floats = new float[count];
				while (--count >= 0)
				{
					this.Floats[count] = reader.ReadSingle();
				}
			}

			count = reader.ReadInt32() ^ unchecked(-(770462095 ^ -348580962));
			if (count > 0)
			{
				this.Doubles = new double[count];
				while (--count >= 0)
				{
					this.Doubles[count] = reader.ReadDouble();
				}
			}
		}

		internal static Array ReadArray(Stream input)
		{
			BinaryReader reader = new BinaryReader(input);
			// Layout is a masked length, a type name string and a kind byte. The name is read for
			// every kind but is only resolved for kinds other than 1 and 2.
			int length = reader.ReadInt32() ^ 234290447;
			string typeName = reader.ReadString();
			byte kind = reader.ReadByte();

			if (kind == 1)
			{
				byte[] bytes = new byte[length];
				reader.Read(bytes, 0, length);
				return bytes;
			}

			if (kind == 2)
			{
				return reader.ReadChars(length);
			}

			// Passing true makes Type.GetType throw if the name cannot be resolved.
			Array array = Array.CreateInstance(Type.GetType(typeName, true), length);
			ReadElements(kind, array, length, reader);
			return array;
		}

		private static void ReadElements(byte kind, Array array, int count, BinaryReader reader)
		{
			for (int index = 0; index < count; index++)
			{
				object value;
				switch (kind)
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
					// Kinds outside 3 to 13 fail on the first element. With a count of zero
					// nothing is read and no error is raised.
					throw new InvalidOperationException();
				}
				array.SetValue(value, index);
			}
		}
	}

	/// <summary>
	/// Each getter throws IndexOutOfRangeException for a bad index, or NullReferenceException when
	/// its section was empty.
	/// </summary>
	public static int GetInt(int index)
	{
		return ResourceData.ResourceStore.Instance.Ints[index];
	}

	public static long GetLong(int index)
	{
		return ResourceData.ResourceStore.Instance.Longs[index];
	}

	public static float GetFloat(int index)
	{
		return ResourceData.ResourceStore.Instance.Floats[index];
	}

	public static double GetDouble(int index)
	{
		return ResourceData.ResourceStore.Instance.Doubles[index];
	}

	public static Array Deserialize(byte[] data)
	{
		Stream stream = l.ce(new MemoryStream(data));
		try
		{
			return ResourceData.ResourceStore.ReadArray(stream);
		}
		finally
		{
			if (stream != null)
			{
				((IDisposable)stream).Dispose();
			}
		}
	}

	public static string DecodeString()
	{
		// Each character is XORed with 92 to produce the resource name.
		char[] chars = "+62\u0012".ToCharArray();
		int index = chars.Length;
		while (--index >= 0)
		{
			chars[index] = (char)(chars[index] ^ 92);
		}
		return new string(chars);
	}
}
