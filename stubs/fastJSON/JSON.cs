// Stand-in for the fastJSON library, which no package registry here serves. It holds only the
// members that this code calls and hands the work to Newtonsoft.Json.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace fastJSON
{
    public class JSONParameters
    {
        public bool SerializeNullValues = true;
        public bool EnableAnonymousTypes = false;
    }

    public class JSON
    {
        public static readonly JSON Instance = new JSON();

        public string ToJSON(object obj, JSONParameters param)
        {
            return JsonConvert.SerializeObject(obj, Settings(param.SerializeNullValues));
        }

        public T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings(true));
        }

        static JsonSerializerSettings Settings(bool nulls)
        {
            return new JsonSerializerSettings {
                NullValueHandling = nulls ? NullValueHandling.Include : NullValueHandling.Ignore,
                ContractResolver = Members.Instance };
        }

        /// <summary>
        /// DataContract classes keep their DataMember members. Other classes keep their public
        /// fields, readonly ones too, and the properties that can be written.
        /// </summary>
        class Members : DefaultContractResolver
        {
            internal static readonly Members Instance = new Members();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization serialization)
            {
                var p = base.CreateProperty(member, serialization);
                if (member is FieldInfo) p.Writable = true;
                else if (serialization == MemberSerialization.OptOut && !p.Writable) p.Ignored = true;
                return p;
            }
        }
    }
}
