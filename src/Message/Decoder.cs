using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using NLog;

namespace SAPI_Lib.Message
{
    /// <summary>
    /// Not in use error
    /// </summary>
    [Serializable]
    public class NoTypeException : Exception
    {
        public NoTypeException(string message) : base(message) { }
        public NoTypeException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Error based on decoder being unable to convert the json obj to a SapiMsg obj
    /// </summary>
    [Serializable]
    public class NoObjectRead : Exception
    {
        public NoObjectRead(string message) : base(message) { }
        public NoObjectRead(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Class to decode Json objects sent by SAPI
    /// </summary>
    public class Decoder
    {
        /// <summary>
        /// Type of the current JSON object
        /// </summary>
        public CommandType Type => InternalType;

        /// <summary>
        /// Raw JSON text of the last object taken by NextObject, without the end tag; empty when no
        /// complete object was available.
        /// </summary>
        public string CurrentObject => CurrentObjectString;

        /// <summary>
        /// Extra JSON members the message classes do not declare are skipped instead of failing
        /// deserialization.
        /// </summary>
        private JsonSerializerSettings settings = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        private Logger log = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Tag that's used to identify the end of a JSON object
        /// </summary>
        private string EndTag;

        /// <summary>
        /// Encoded data (bytes) in UTF8 as a string 
        /// </summary>
        private string Buffer;

        private string CurrentObjectString;

        private CommandType InternalType;

        /// <summary>
        /// One UTF-8 decoder state for the whole stream, so a character whose bytes fall into two
        /// reads is kept whole.
        /// </summary>
        private System.Text.Decoder Utf8Decoder = Encoding.UTF8.GetDecoder();


        /// <summary>
        /// Creates a decoder with an optional end tag for JSON objects
        /// </summary>
        /// <param name="endTag">
        /// End tag for JSON objects
        /// <br></br>
        /// if no endTag is given "[EOJO]" will be used as default
        /// </param>
        public Decoder(string? endTag = null)
        {
            Buffer = "";
            CurrentObjectString = "";

            if (endTag != null)
            {
                EndTag = endTag;
            }
            else
            {
                EndTag = "[EOJO]";
            }

        }

        /// <summary>
        /// Reset the decoder, removing cached bytes recieved and the current object
        /// </summary>
        public void Reset()
        {
            CurrentObjectString = "";
            InternalType = CommandType.Unknown;
            Buffer = "";
            Utf8Decoder.Reset();
        }

        /// <summary>
        /// Gets the current entry in the stream as the given SAPI object type struct
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetAs<T>() where T : SapiMessage
        {
            // Guards against deserializing before NextObject has found a complete object.
            if (CurrentObjectString == "")
            {
                throw new NoObjectRead("CurrentObjectString is empty");
            }


            return JsonConvert.DeserializeObject<T>(CurrentObjectString, settings)!;
        }

        /// <summary>
        /// Returns null instead of throwing, both for types with no message class and for JSON that
        /// fails to deserialize; the exception is only logged.
        /// </summary>
        public SapiMessage? TryGet()
        {
            try
            {
                // A flag test, so every type whose bits include Empty returns null without
                // parsing.
                if (Type.Is(CommandType.Empty))
                    return null;

                return InternalType switch
                {
                    CommandType.Status => GetAs<StatusMsg>(),
                    CommandType.Data => GetAs<DataMsg>(),
                    CommandType.Error => GetAs<ErrorMsg>(),
                    CommandType.Start => GetAs<StartMsg>(),
                    CommandType.Stop => GetAs<StopMsg>(),
                    CommandType.ScriptFileList => GetAs<ScriptFileListMsg>(),
                    CommandType.ScriptFileName => GetAs<ScriptFileNameMsg>(),
                    CommandType.ScriptFile => GetAs<ScriptFileMsg>(),
                    CommandType.TxParameters => GetAs<TxParametersMsg>(),
                    CommandType.Info => GetAs<InfoMsg>(),
                    CommandType.Models => GetAs<ModelsMsg>(),
                    CommandType.ProjectsList => GetAs<ProjectsListMsg>(),
                    _ => null,
                };
            }
            catch (Exception e)
            {
                log.Error(e, "Exception occoured while decoding JSON");
                return null;
            }
        }

        /// <summary>
        /// Adds bytes from the stream to an internal buffer
        /// </summary>
        /// <param name="bytes">Bytes to add to the internal buffer</param>
        /// <param name="numberOfBytes">Number of bytes from</param>
        public void AddBytes(byte[] bytes, int numberOfBytes)
        {
            // Bytes are decoded as UTF-8, as the client sends them; an incomplete character waits
            // in the decoder state for the next read.
            char[] chars = new char[Utf8Decoder.GetCharCount(bytes, 0, numberOfBytes)];
            Utf8Decoder.GetChars(bytes, 0, numberOfBytes, chars, 0);
            Buffer += new string(chars);
        }

        /// <summary>
        /// Adds a string to the internal buffer
        /// </summary>
        /// <param name="msg"></param>
        public void AddString(string msg)
        {
            Buffer += msg;
        }

        /// <summary>
        /// Determines if it can read another JSON object
        /// </summary>
        /// <returns></returns>
        public bool NextObject()
        {
            // Cleared first so that, when no end tag is buffered, CurrentObject and TryGet see no
            // stale object.
            CurrentObjectString = "";

            bool hasBytes = ExtractJSONObject();

            // Runs even when nothing was extracted; parsing the empty string leaves InternalType
            // Unknown.
            ReadCurrentObjectType();

            return hasBytes;
        }

        /// <summary>
        /// Helper function to read the type of the current JSON object
        /// </summary>
        private void ReadCurrentObjectType()
        {
            // The type is the name of the first JSON property, for example "Status" in
            // {"Status":{...}}.
            var reader = new JsonTextReader(new StringReader(CurrentObjectString));
            InternalType = CommandType.Unknown;

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName && reader.Value != null)
                {
                    // The first property name decides the type; an unknown name sets Unknown and
                    // parsing stops there.
                    if (Enum.TryParse(reader.Value.ToString(), out CommandType type))
                    {
                        InternalType = type;
                        break;
                    }
                    else
                    {
                        InternalType = CommandType.Unknown;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Extracts the next JSON object from the internal buffer
        /// </summary>
        /// <returns> True if a Json object with end tag is in the buffer, else return false</returns>
        private bool ExtractJSONObject()
        {
            if (!Buffer.Contains(EndTag))
            {
                return false;
            }

            // Only the first end tag is consumed per call, so several buffered objects are read by
            // calling NextObject repeatedly.
            int nextJSONStart = Buffer.IndexOf(EndTag);

            CurrentObjectString = Buffer.Substring(0, nextJSONStart);

            // Text after the end tag, which may be a partial message, stays buffered for the next
            // read.
            Buffer = Buffer.Substring(nextJSONStart + EndTag.Length);

            return true;
        }

    }
}
