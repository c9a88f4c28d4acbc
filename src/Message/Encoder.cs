using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;


namespace SAPI_Lib.Message
{
    /// <summary>
    /// A class to encode all command structs to Json. There is a method for each command type<br></br>
    /// Each command type can only be encoded with the appropiate command type struct
    /// </summary>
    public class Encoder
    {
        /// <summary>
        /// Null members are left out of the JSON, so unset strings and lists are not sent.
        /// </summary>
        private static JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Converts a command type which do not include any other objects, e.g. GetStatus returns {"GetStatus":{}}
        /// <br></br>
        /// Allowed commands include:<br></br>
        /// - <see cref="CommandType.GetStatus"/><br/>
        /// - <see cref="CommandType.Shutdown"/><br/>
        /// - <see cref="CommandType.GetScriptFileList"/>
        /// </summary>
        /// <param name="ObjectType"></param>
        /// <returns></returns>
        public static string EmptyObjectString(CommandType ObjectType)
        {
            // Builds a body with one property named after the enum and an empty object value,
            // followed by the end tag.
            JObject mainObject = new();
            mainObject.Add(ObjectType.ToString(), new JObject());

            return JsonConvert.SerializeObject(mainObject, SerializerSettings) + "[EOJO]";
        }

        public static byte[] EmptyObjectBytes(CommandType ObjectType)
        {
            return Encoding.UTF8.GetBytes(EmptyObjectString(ObjectType));
        }


        public static string ToJSON<T>(T Object) where T : SapiMessage
        {
            // Serializes the message's public fields, so the field name becomes the outer JSON
            // key, for example {"ScriptFile":{"Script":...}}; Type is excluded by its JsonIgnore.
            return JsonConvert.SerializeObject(Object, SerializerSettings) + "[EOJO]";
        }

        public static byte[] ToJSONBytes<T>(T Object) where T : SapiMessage
        {
            return Encoding.UTF8.GetBytes(ToJSON<T>(Object));
        }
        /// <summary>
        /// Builds {"ScriptFile":{"Name":name}} plus the end tag, requesting a script file by its
        /// name.
        /// </summary>
        public static string RemoteProtocolFile(string name)
        {
            JObject mainObject = new()
            {
                { CommandType.ScriptFile.ToString(), new JObject(){{"Name", name}}}
            };
            return JsonConvert.SerializeObject(mainObject, SerializerSettings) + "[EOJO]";
        }
    }
}
