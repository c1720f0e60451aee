/*
 * Wraps the fastJSON serializer with one shared settings object that writes null values and turns
 * off anonymous types; stringify and ToJson use it, but ToObject does not.
 */
using fastJSON;



namespace fastJSON {
    public static class json {

        public static JSONParameters settings = new JSONParameters();
        static json() {
            settings.SerializeNullValues = true;
            settings.EnableAnonymousTypes = false;
        }
        public static string stringify(object o) { return JSON.Instance.ToJSON(o, settings);  }
        public static string ToJson(this object o) { return stringify(o); }
        public static T ToObject<T>(string s) { return JSON.Instance.ToObject<T>(s); } 
        
    }
}
