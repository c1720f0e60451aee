/*
 * Reads a monitor message's AccountId as an int, returning null when the key is absent or its
 * value is null.
 */
using syvizo;
using System;
using Lanralin.SqlDB;

namespace quavorio {
    public static class MonitorMessageExtension{
        public static int? Account(this RecordMonitor m) {
            object o;
            if (!m.ValuesI.TryGetValue("AccountId", out o)) return null;
            if (o == null) return null;
            return Convert.ToInt32(o);
        }
    


    }
}
