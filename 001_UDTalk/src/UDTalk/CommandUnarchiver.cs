/*
 * Decodes the record stream written by CommandArchiver back into one flat dictionary. Each pass
 * reads one record: an outer 4-byte big-endian length, then a length-prefixed key and a
 * length-prefixed value. A record keyed "JSON" is parsed with Json.NET and its pairs merged in,
 * and any other key maps to its raw bytes. An out-of-range length ends the decode with an empty
 * dictionary, discarding what was already parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.IO;

namespace UDTalk
{
    public static class CommandUnarchiver
    {
        public static Dictionary<string, Object> unarchiveCommand(byte[] data)
        {
            Dictionary<string, Object> command = new Dictionary<string, Object>();
            var tmpStream = new MemoryStream(data);
            var streamLength = tmpStream.Length;
            int streamPointer = 0;
            // streamLength counts bytes not yet claimed by a record; each pass subtracts the
            // 4-byte prefix plus the body, so a 41-byte buffer holding a 23-byte and an 18-byte
            // record ends after two passes.
            while (streamLength > 0)
            {
                byte[] tmpLengthBytes = new byte[4];
                tmpStream.Read(tmpLengthBytes, 0, 4);
                if (BitConverter.IsLittleEndian)
                {
                    tmpLengthBytes = tmpLengthBytes.Reverse().ToArray();
                }
                int tmpLength = BitConverter.ToInt32(tmpLengthBytes, 0);
				// 受信するデータ長を制限しておく
				if(tmpLength < 0 || tmpLength > 10485760)
				{
					// 10MB以上は受け取らない
					return new Dictionary<string, object>();
				}
                streamPointer += 4;
                streamLength -= 4 + tmpLength;
                string dataType = "";
                byte[] dataBytes = null;
                byte[] tmpDataLengthBytes = new byte[4];
                tmpStream.Read(tmpDataLengthBytes, 0, 4);
                if (BitConverter.IsLittleEndian)
                {
                    tmpDataLengthBytes = tmpDataLengthBytes.Reverse().ToArray();
                }
                int tmpDataLength = BitConverter.ToInt32(tmpDataLengthBytes, 0);
                // The key and value lengths are each bounded by the record's outer length, so
                // neither allocation can exceed the cap checked above.
                if (tmpDataLength < 0 || tmpDataLength > tmpLength)
                {
                    return new Dictionary<string, object>();
                }
                streamPointer += 4;
                byte[] tmpDataTypeBytes = new byte[tmpDataLength];
                tmpStream.Read(tmpDataTypeBytes, 0, tmpDataLength);
                dataType = Encoding.UTF8.GetString(tmpDataTypeBytes, 0, tmpDataTypeBytes.Length);
                streamPointer += tmpDataLength;

                tmpStream.Read(tmpDataLengthBytes, 0, 4);
                if (BitConverter.IsLittleEndian)
                {
                    tmpDataLengthBytes = tmpDataLengthBytes.Reverse().ToArray();
                }
                tmpDataLength = BitConverter.ToInt32(tmpDataLengthBytes, 0);
                if (tmpDataLength < 0 || tmpDataLength > tmpLength)
                {
                    return new Dictionary<string, object>();
                }
                streamPointer += 4;
                dataBytes = new byte[tmpDataLength];
                tmpStream.Read(dataBytes, 0, tmpDataLength);
                streamPointer += tmpDataLength;

                if (dataType == "JSON")
                {
                    string tmpJSON = Encoding.UTF8.GetString(dataBytes, 0, dataBytes.Length);
                    // Nested JSON arrays and objects come back as Json.NET tokens such as the
                    // JArray RoomTalkDetector casts to; Add throws if an earlier record already
                    // set the same key.
                    Dictionary<string, object> resultDictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(tmpJSON);
                    foreach(KeyValuePair<string, object> pair in resultDictionary)
                    {
                        command.Add(pair.Key, pair.Value);
                    }
                }
                else
                {
                    // Binary records use the indexer, so a repeated key keeps its last value.
                    command[dataType] = dataBytes;
                }
            }
            return command;
        }
    }
}
