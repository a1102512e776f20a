/*
 * Fetches calendar items in a date range from an Exchange Web Services SOAP endpoint, using
 * username and password credentials. The endpoint address and the error format come from
 * ResourceStrings, a string table read from an embedded resource. The enum values, array sizes and
 * indexes come from ConstantPool, whose numeric arrays are read from another embedded resource.
 * Both tables pass their resource through StreamDecoder.Decode and are built once in a static
 * constructor on first use, so a bad resource surfaces on the first lookup as a
 * TypeInitializationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
	using Exchange365WS;

	public class ExchangeCalendarService
	{
		/// <summary>
		/// Each call builds its own binding and client, so calls share no channel state.
		/// </summary>
		public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
		{
			Uri uri = new Uri(ResourceStrings.LookupString(18218));
			BasicHttpBinding binding = new BasicHttpBinding();
			// The security mode and credential type both come from the pool and must suit the
			// username and password set below.
			binding.Security.Mode = (BasicHttpSecurityMode)ConstantPool.GetInt(2);
			binding.Security.Transport.ClientCredentialType = (HttpClientCredentialType)ConstantPool.GetInt(2);
			EndpointAddress address = new EndpointAddress(uri);
			ExchangeServicePortTypeClient client = new ExchangeServicePortTypeClient(binding, address);
			client.ClientCredentials.UserName.UserName = username;
			client.ClientCredentials.UserName.Password = password;
			CalendarViewType view = new CalendarViewType { StartDate = from, EndDate = to };
			view.MaxEntriesReturned = ConstantPool.GetInt(14);
			// The Specified flag has to be true for the serializer to send MaxEntriesReturned at
			// all.
			view.MaxEntriesReturnedSpecified = ConstantPool.GetInt(2) != 0;
			try
			{
				return FindCalendarItems(client, view);
			}
			finally
			{
				// The items are read by then, so the channel is released whether FindItem answered or threw.
				client.Abort();
			}
		}

		/// <summary>
		/// Builds a FindItem request aimed at a single distinguished folder and checks only one
		/// response message. It throws when that message does not report success, and otherwise
		/// returns the calendar items.
		/// </summary>
		private static IEnumerable<CalendarItemType> FindCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType view)
		{
			FindItemType findItem = new FindItemType();
			ItemResponseShapeType shape = new ItemResponseShapeType { BaseShape = (DefaultShapeNamesType)ConstantPool.GetInt(8) };
			findItem.ItemShape = shape;
			findItem.Item = view;
			findItem.Traversal = (ItemQueryTraversalType)ConstantPool.GetInt(3);
			DistinguishedFolderIdType[] folderIds = new DistinguishedFolderIdType[ConstantPool.GetInt(2)];
			folderIds[ConstantPool.GetInt(3)] = new DistinguishedFolderIdType();
			findItem.ParentFolderIds = folderIds;
			((DistinguishedFolderIdType)findItem.ParentFolderIds[ConstantPool.GetInt(3)]).Id = (DistinguishedFolderIdNameType)ConstantPool.GetInt(3);

			// The null arguments leave the optional SOAP headers unset.
			FindItemResponse response = client.FindItem(new FindItemRequest(null, null, null, null, (DateTimePrecisionType)ConstantPool.GetInt(3), null, findItem));
			var message = response.FindItemResponse1.ResponseMessages.Items[ConstantPool.GetInt(3)];
			if (message.ResponseClass != ResponseClassType.Success)
			{
				throw new Exception(string.Format(ResourceStrings.LookupString(17836), message.ResponseCode, message.MessageText));
			}

			// This cast assumes an ungrouped list of real items, and a grouped result would throw
			// InvalidCastException.
			ArrayOfRealItemsType items = (ArrayOfRealItemsType)((FindItemResponseMessageType)message).RootFolder.Item;
			if (items.Items == null)
			{
				// An array is returned rather than null, so callers can always enumerate the
				// result.
				return new CalendarItemType[ConstantPool.GetInt(3)];
			}
			// Cast is lazy, so an element that is not a CalendarItemType throws only when it is
			// reached during enumeration.
			return items.Items.Cast<CalendarItemType>();
		}
	}
}

internal sealed class ResourceStrings
{
	public static string LookupString(int a)
	{
		// The lookup is a plain dictionary access, so an unknown id throws KeyNotFoundException.
		return StringTableLoader.Instance.GetString(a);
	}
	/// <summary>
	/// XORs each char with a fixed key combined with a. The loop step and bound are computed from
	/// constant expressions.
	/// </summary>
	public static string DecodeString(int a)
	{
		char[] array = "þïðàÿ".ToCharArray();
		int num = array.Length;
		while ((num = num - (unchecked(438553134 - -82133267) ^ 520686400)) >= ~unchecked(-(209365872 - 209365871)))
		{
			array[num] = (char)(array[num] ^ (unchecked(-(-185008571) + -65488729) ^ 119519972) ^ a);
		}
		return new string(array);
	}
	private sealed class StringTableLoader
	{
		private static readonly DecodeStringDelegate decoder;
		public static readonly StringTableLoader Instance;
		private Dictionary<int, string> strings;
		static StringTableLoader()
		{
			// The decoder must be assigned before Instance, because the instance constructor calls
			// it.
			decoder = DecodeString;
			Instance = new StringTableLoader();
		}
		private StringTableLoader()
		{
			// The resource name is decoder(0), since 0 << 3 >> 1 is 0.
			Stream stream = StreamDecoder.Decode(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder(0 << 3 >> 1)));
			long num = stream.Length;
			BinaryReader binaryReader = new BinaryReader(stream);
			strings = new Dictionary<int, string>();
			while (stream.Position < num)
			{
				// Each key is the stream position before the string is read, adjusted by constant
				// terms, so ids track byte offsets. A repeated key makes Add throw.
				strings.Add(unchecked((int)stream.Position + (-~(-468099392 + 468099679) >> 3) ^ -127189291 + 127207276), binaryReader.ReadString());
			}
		}
		public string GetString(int a)
		{
			return strings[a];
		}
	}
	private delegate string DecodeStringDelegate(int p0);
}

internal class ConstantPool
{
	public static int GetInt(int a)
	{
		return ConstantData.Instance.Ints[a];
	}
	public static long GetLong(int a)
	{
		return ConstantData.Instance.Longs[a];
	}
	public static float GetFloat(int a)
	{
		return ConstantData.Instance.Floats[a];
	}
	public static double GetDouble(int a)
	{
		return ConstantData.Instance.Doubles[a];
	}
	/// <summary>
	/// Decodes a byte blob and reads one typed array from it, disposing the decoded stream even
	/// when reading fails.
	/// </summary>
	public static Array Deserialize(byte[] a)
	{
		Stream stream = StreamDecoder.Decode(new MemoryStream(a));
		try
		{
			return ConstantData.ReadArray(stream);
		}
		finally
		{
			if (stream != null)
			{
				((IDisposable)stream).Dispose();
			}
		}
	}
	public static string GetResourceName()
	{
		// XORs every char with 0x6D, walking from the last char to the first.
		char[] array = "\u0003\"\u000B5\u0014".ToCharArray();
		int num = array.Length;
		while ((num = num - 1) >= 0)
		{
			array[num] = (char)(array[num] ^ 0x6D);
		}
		return new string(array);
	}
	private sealed class ConstantData
	{
		private static readonly ResourceNameDelegate resourceName;
		public static readonly ConstantData Instance;
		internal int[] Ints;
		internal long[] Longs;
		internal float[] Floats;
		internal double[] Doubles;
		static ConstantData()
		{
			resourceName = GetResourceName;
			Instance = new ConstantData();
		}
		private ConstantData()
		{
			Stream input = StreamDecoder.Decode(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName()));
			Load(input);
		}
		private void Load(Stream a)
		{
			BinaryReader binaryReader = new BinaryReader(a);
			// Each section starts with a count XORed with its own key. A count of zero or less
			// leaves that array null, so a later lookup into it throws NullReferenceException.
			int num = binaryReader.ReadInt32() ^ (-(-10035306) + 118446696);
			if (num > 0)
			{
				Ints = new int[num];
				// The array is filled from the last index down, so the resource stores elements in
				// reverse order.
				while (--num >= 0)
				{
					Ints[num] = binaryReader.ReadInt32() ^ 338934967;
				}
			}
			num = binaryReader.ReadInt32() ^ (-978087211 ^ -692297486);
			if (num > 0)
			{
				Longs = new long[num];
				while (--num >= 0)
				{
					Longs[num] = binaryReader.ReadInt64() ^ -(-547788394 - -218683007);
				}
			}
			num = binaryReader.ReadInt32() ^ ~(-1205432729 - -307864776);
			if (num > 0)
			{
				Floats = new float[num];
				while (--num >= 0)
				{
					// Floats and doubles are read as stored, with no key applied.
					Floats[num] = binaryReader.ReadSingle();
				}
			}
			num = binaryReader.ReadInt32() ^ (2050771896 ^ 240869606);
			if (num > 0)
			{
				Doubles = new double[num];
				while (--num >= 0)
				{
					Doubles[num] = binaryReader.ReadDouble();
				}
			}
		}
		internal static Array ReadArray(Stream a)
		{
			BinaryReader binaryReader = new BinaryReader(a);
			// The layout is an element count, an element type name, then a tag byte. Tag 1 gives
			// raw bytes, tag 2 gives chars, and any other tag reads typed elements.
			int num = binaryReader.ReadInt32() ^ unchecked(1571469459 + 5042279);
			string text = binaryReader.ReadString();
			byte b = binaryReader.ReadByte();
			if (b == 1)
			{
				byte[] array = new byte[num];
				binaryReader.Read(array, 0, num);
				return array;
			}
			if (b == 2)
			{
				return binaryReader.ReadChars(num);
			}
			// The true argument makes an unresolvable type name throw instead of returning null.
			Array array2 = Array.CreateInstance(Type.GetType(text, true), num);
			ReadElements(b, array2, num, binaryReader);
			return array2;
		}
		private static void ReadElements(byte a, Array b, int count, BinaryReader by)
		{
			// Maps each tag from 3 to 13 to one BinaryReader method, and any other tag throws
			// InvalidOperationException.
			for (int num = 0; num < count; num++)
			{
				object value;
				switch (a)
				{
				case 3:
					value = by.ReadBoolean();
					break;
				case 4:
					value = by.ReadDouble();
					break;
				case 5:
					value = by.ReadInt16();
					break;
				case 6:
					value = by.ReadInt32();
					break;
				case 7:
					value = by.ReadInt64();
					break;
				case 8:
					value = by.ReadSByte();
					break;
				case 9:
					value = by.ReadSingle();
					break;
				case 10:
					value = by.ReadUInt16();
					break;
				case 11:
					value = by.ReadUInt32();
					break;
				case 12:
					value = by.ReadUInt64();
					break;
				case 13:
					value = by.ReadDecimal();
					break;
				default:
					throw new InvalidOperationException();
				}
				// SetValue throws if the value read does not fit the array's element type.
				b.SetValue(value, num);
			}
		}
	}
	private delegate string ResourceNameDelegate();
}
