/*
 * Serializes a command dictionary into the binary record stream that CommandUnarchiver reads. All
 * values other than byte arrays go into one JSON record keyed "JSON", and each byte-array value
 * gets its own record keyed by its name. recursiveData gives every item a 4-byte length prefix and
 * nests lists, so each record is [length][keyLength][key][valueLength][value].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.IO;

namespace UDTalk
{
	class CommandArchiver
	{
		public static byte[] archiveCommand(Dictionary<string, object> command)
		{
			Dictionary<string, object> commandJSON = new Dictionary<string, object>();
			Dictionary<string, object> commandBinary = new Dictionary<string, object>();
			foreach (KeyValuePair<string, object> pair in command)
			{
				// Only the exact byte[] type takes the binary path; nested lists and dictionaries
				// are left to JsonConvert.
				if (pair.Value != null && !pair.Value.GetType().Equals(typeof(Byte[])))
				{
					commandJSON.Add(pair.Key, pair.Value);
				}
				else
				{
					commandBinary.Add(pair.Key, pair.Value);
				}
			}
			string json = JsonConvert.SerializeObject(commandJSON);
			var mainData = new List<object>();

			mainData.Add(new List<object>{Encoding.UTF8.GetBytes("JSON"), Encoding.UTF8.GetBytes(json)});
			foreach (KeyValuePair<string, object> pair in commandBinary)
			{
				List<object> tmpList = new List<object>();
				tmpList.Add(Encoding.UTF8.GetBytes(pair.Key));
				tmpList.Add(pair.Value);
				mainData.Add(tmpList);
			}
			MemoryStream tmpStream = new MemoryStream();
			// Example: {"a":1, "img": 3 bytes} gives a JSON record of 4+4+4+7 = 19 body bytes (23
			// with its prefix) and an img record of 4+3+4+3 = 14 (18), 41 bytes in all.
			recursiveData(tmpStream, mainData);
			byte[] buf = new byte[tmpStream.Length];
			Buffer.BlockCopy(tmpStream.ToArray(), 0, buf, 0, (int)tmpStream.Length);
			return buf;
		}

		private static void recursiveData(MemoryStream stream, List<object> dataList)
		{
			foreach (object o in dataList)
			{
				if(o == null)
				{
					continue;
				}
				// Every item must be null, exactly List<object>, or byte[]; anything else fails
				// the cast below.
				if (o.GetType().Equals(typeof(List<object>)))
				{
					var tmpStream = new MemoryStream();
					recursiveData(tmpStream, (List<object>)o);

					var tmpLength = (int)tmpStream.Length;
					var lengthBytes = BitConverter.GetBytes(tmpLength);
					// Reversing the BitConverter bytes gives the most-significant-first order that
					// the unarchiver and RoomTalkClient decode.
					lengthBytes = lengthBytes.Reverse().ToArray();

					stream.Write(lengthBytes, 0, lengthBytes.Length);
					tmpStream.WriteTo(stream);
				}
				else
				{
					var dataBytes = (byte[])o;

					var dataLength = dataBytes.Length;
					var lengthBytes = BitConverter.GetBytes(dataLength);
					lengthBytes = lengthBytes.Reverse().ToArray();

					stream.Write(lengthBytes, 0, lengthBytes.Length);
					stream.Write(dataBytes, 0, dataBytes.Length);
				}
			}
		}
	}
}
