/*
 * A change notification made of a type, an operation, a revision and a case-insensitive map of
 * field values. ValuesI exposes a cached plain-dictionary copy of Values, which the indexer and
 * TimeInfo read. TimeInfo turns four timestamps into the gaps between processing stages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace syvizo {
    public class RecordMonitor
    {
        

        public string Type;
        public string Operation;
        public long Revision;
        /// <summary>
        /// Keys compare without regard to case, so "AccountId" and "accountid" name the same entry.
        /// </summary>
        public ConcurrentDictionary<string, object> Values = new ConcurrentDictionary<string, object>(StringComparer.InvariantCultureIgnoreCase); 

        public RecordMonitor() { }
        public RecordMonitor(string _type, string _operation, long revision)
        {
            this.Type = _type;
            this.Operation = _operation;
            this.Revision = revision;
        }
        public RecordMonitor(string _type, string _operation, long revision, IDictionary<string, object> dict):this(_type,_operation, revision) {

            this.Values = new ConcurrentDictionary<string, object>(dict, StringComparer.InvariantCultureIgnoreCase);
        }
        
        Dictionary<string, object> valuesI = null;
        /// <summary>
        /// Rebuilt from Values whenever the cache is missing or its count differs, keeping the same
        /// case-insensitive key rule.
        /// </summary>
        public Dictionary<string, object> ValuesI { get {
                if (valuesI == null || valuesI.Count != this.Values.Count)
                    valuesI = new Dictionary<string, object>(Values, StringComparer.InvariantCultureIgnoreCase);
                return valuesI; } }
        public override string ToString()
        {
            return string.Format("MonitorMessage {0}.{1}.{2}", Type, Operation, Revision);
        }

        /// <summary>
        /// Returns null for a missing key rather than throwing.
        /// </summary>
        public object this[string key] { get { object o=null; ValuesI.TryGetValue(key, out o); return o; } }

        static string[] infoTags=new string[]{"BroadcastTimestamp", "recvTimestamp", "StartProcessTimeStamp", "EndProcessTimeStamp"};

        /// <summary>
        /// Yields the milliseconds between consecutive stages, starting with 0 for the broadcast:
        /// stamps at 0, 5, 7 and 10 ms give "0;5;2;3;". If any stamp is missing the result is
        /// "-missing-info-", and each stamp after the first must be a DateTime.
        /// </summary>
        public string TimeInfo { get {
                object[] o = new object[infoTags.Length];
                var ti=ValuesI;
                var sb = new StringBuilder();
                for (int i = 0; i < infoTags.Length; i++) {
                    if (!ti.TryGetValue(infoTags[i], out o[i]))
                        return "-missing-info-";
                    if (i == 0)
                        sb.Append("0;");  
                    else {
                        DateTime x = (DateTime)o[i];
                        DateTime y = (DateTime)o[i-1];
                        sb.Append((x-y).TotalMilliseconds+";");
                    }
                }
                return sb.ToString();
            } }
    }
}
