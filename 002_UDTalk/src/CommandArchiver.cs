using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Linq;

namespace UDTalk
{
    /// <summary>
    /// Builds a message of length-prefixed entries: one entry named JSON holding every non-byte[]
    /// value, then one entry per byte[] value under its own key.
    /// </summary>
    internal class CommandArchiver
    {
		//Archives a Dictoinary<string, object> of commands in the form of {commandname, argumentvalue} into a byte array that is an Archieved JSON String or a Data
		public static byte[] archiveCommand(Dictionary<string, object> command)
		{
			var jsonDictionary = new Dictionary<string, object>();
			var dataDictionary = new Dictionary<string, object>();

			foreach (var item in command)
			{
				// A null value throws here, since GetType is called on it.
				if (!item.Value.GetType().Equals(typeof(byte[])))
				{
					jsonDictionary.Add(item.Key, item.Value);
				}
				else
				{
					dataDictionary.Add(item.Key, item.Value);
				}
			}

			//Serializes data into a json string
			var serializedJson = JsonConvert.SerializeObject(jsonDictionary);
			//Used to stre json data and data in an appropriate format
			var dataList = new List<object>();


			// creates json "object" with the serialized json string inside it and puts it inside the dataList meta-object
			var jsonList = new List<object>();
			// The unarchiver uses this exact name to tell the JSON entry apart from raw data
			// entries.
			jsonList.Add(Encoding.UTF8.GetBytes("JSON"));
			jsonList.Add(Encoding.UTF8.GetBytes(serializedJson));
			dataList.Add(jsonList);

			// correctly formats the raw data from DataDictionary and safes them alongside the json object inside dataList
			foreach (var item in dataDictionary)
			{
				var nameList = new List<object>();
				nameList.Add(Encoding.UTF8.GetBytes(item.Key));
				nameList.Add(item.Value);
				dataList.Add(nameList);
			}


			// recursively writes data from dataList into a MemoryStream which is then turned into a byte array. Yields an archived stream of commands
			// Example for its internal structure: [[JsonStringBytes], [NameBytes][DataBytes], [[NameBytes][DataBytes]]]
			var jsonMemory = new MemoryStream();
			// Each entry becomes a 4-byte big-endian length, then a length-prefixed name and a
			// length-prefixed payload.
			recursiveData(jsonMemory, dataList);
			var serVersion = new byte[jsonMemory.Length];
			// GetBuffer can be longer than the written data, so only Length bytes are copied.
			Buffer.BlockCopy(jsonMemory.GetBuffer(), 0, serVersion, 0, (int)jsonMemory.Length);

			return serVersion;

		}

		//takes in a MemoryStream and a List<object> with expected objects having the following types: List<object>, byte[]
		//the MemoryStream is the object any updates are inserted into. The dataList object is what is being iterated through
		private static void recursiveData(MemoryStream stream, List<object> dataList)
		{
			foreach (var item in dataList)
			{
				//recursively calls itself when object is List<object> to store the individual data in a simple format with length attribute in front
				if (item.GetType().Equals(typeof(List<object>)))
				{
					var memStream = new MemoryStream();
					recursiveData(memStream, (List<object>)item);

					// The outer prefix counts both inner prefixes too, e.g. a 4-byte name plus 10
					// data bytes gives 4+4+4+10 = 22.
					int lengthOfStream = (int)memStream.Length;
					byte[] bytes = BitConverter.GetBytes(lengthOfStream);
					// Reversing gives big-endian only on little-endian hosts; the unarchiver
					// reverses only in that case too.
					bytes = bytes.Reverse().ToArray();

					stream.Write(bytes, 0, bytes.Length);
					memStream.WriteTo(stream);
				}
				else
				{
					//when the item is of a data type the length is retrieved and inserted as well
					var byteData = (byte[])item;
					int lengthOfData = byteData.Length;
					byte[] bytes = BitConverter.GetBytes(lengthOfData);
					bytes = bytes.Reverse().ToArray();

					stream.Write(bytes, 0, bytes.Length);
					stream.Write(byteData, 0, byteData.Length);

					

				}
			}
		}
	}
}
