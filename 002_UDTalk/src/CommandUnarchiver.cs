using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using System.Linq;

namespace UDTalk
{
	/// <summary>
	/// Reverses CommandArchiver output back into a key/value dictionary.
	/// </summary>
	public static class CommandUnarchiver
	{
		//Takes in archived byte[] and unarchives it the same was from the way archivedCommand() is how it was working
		public static Dictionary<string, object> unarchiveCommand(byte[] data)
		{
			var retDict = new Dictionary<string, object>();
			try
			{
				var stream = new MemoryStream(data);
				var totalLength = stream.Length;

				var processedData = 0;
				// Counts down by each entry's outer length; the loop ends once the outer lengths
				// add up to the data size or more.
				while (totalLength > 0)
				{
				
					//step 1: Find out the length of the stream
					var lengthData = new byte[4];
					// The outer length is only checked against the limit, not used to locate the
					// next entry, so entries are read back to back.
					stream.Read(lengthData, 0, 4);

					if (BitConverter.IsLittleEndian) lengthData = lengthData.Reverse().ToArray(); 

					int streamLength = BitConverter.ToInt32(lengthData, 0);

					//conatols overflow or really long package
					if (streamLength > 10485760) return new Dictionary<string, object>();


					processedData += 4;

					totalLength = totalLength - (4 + streamLength);

					//Step 2: read the Type name
					var typeName = "";
					byte[] dataBytes = null;

					//Next read is the nameLength Bytes
					var nameLength = new byte[4];
					stream.Read(nameLength, 0, 4);


					if (BitConverter.IsLittleEndian) nameLength = nameLength.Reverse().ToArray();

					var length = BitConverter.ToInt32(nameLength, 0);
					processedData += 4;

					//a field can not be longer than the bytes left in the stream
					if (length < 0 || length > stream.Length - stream.Position) return new Dictionary<string, object>();

					//read length bytes after determing the lengthName
					var typeNameBytes = new byte[length];
					stream.Read(typeNameBytes, 0, length);

					typeName = Encoding.UTF8.GetString(typeNameBytes);
					processedData += length;

					//Step 3: read the Data
					//First read the lengthData Bytes
					stream.Read(nameLength, 0, 4);
					if (BitConverter.IsLittleEndian) nameLength = nameLength.Reverse().ToArray();
					length = BitConverter.ToInt32(nameLength, 0);
					processedData += 4;

					if (length < 0 || length > stream.Length - stream.Position) return new Dictionary<string, object>();

					//then read length Bytes after lengthData was read and determined length
					dataBytes = new byte[length];
					stream.Read(dataBytes, 0, length);
					processedData += length;

					//Add to retDict if type of object is JSON with the dataBytes being serialized into a JSON object. Otherwise just add it as data.
					if(typeName == "JSON")
					{
						var catchedString = Encoding.UTF8.GetString(dataBytes);
						var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(catchedString);
						foreach (var item in jsonObject)
						{
							// A duplicate key throws, and the catch then returns an empty result.
							retDict.Add(item.Key, item.Value);
						}
					}
					else
					{
						// Raw data overwrites any earlier value with the same name instead of
						// throwing.
						retDict[typeName] = dataBytes;
					}
				}
				return retDict;
			}
			catch (Exception)
			{
				// Any parse failure yields an empty result, as a bad length does.
				return new Dictionary<string, object>();
			}

		}
	}
}
