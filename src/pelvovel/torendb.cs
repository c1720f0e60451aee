/*
 * Database access and in-memory schemas for the trading data. Init stores the connection string,
 * runs three queries on one shared instance and keeps Assets, Accounts and Users as static tables,
 * so it must run before GetMaxTradeValues or any other use of those tables. The entry and balance
 * factories build empty tables and records on fixed field lists whose array positions become
 * column indexes, and every record of a kind shares one lazily built schema. The remaining helpers
 * convert between Table rows and the string-to-object dictionaries carried by tableresponse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Lanralin.SqlDB;
using Lanralin;
using Lanralin.Collections;

namespace pelvovel {
    public class torendb : DB {
        public static string ConnectionString;

        /// <summary>
        /// The parameterless constructor reads the static ConnectionString, so it must be set
        /// first, as Init does.
        /// </summary>
        public torendb():base(ConnectionString){
        }
        
        public static Table Assets;
        public static Table Accounts;
        public static Table Users;

        public static void Init(string connectionString) {
            
            ConnectionString = connectionString;            
            _I = new torendb();
             
            // After each query the result is read from _I.Table before the next query runs.
            _I.go("select * from Assets", false);                        
            Assets=_I.Table;

            // Only accounts that are neither shadow nor internal are loaded.
            _I.go("SELECT * FROM Accounts WHERE  IsShadow = 0 AND IsInternal = 0", false);
            Accounts=_I.Table;

            
            // Each user row gets its accounts list, defaulting to an empty string, plus five trade
            // parameters read through pkit.getparamkit under the column names GetMaxTradeValues
            // reads.
            _I.go(@"SELECT name, 
                        ISNULL((SELECT CAST(pkit.getparamkit(id,0,0,'useraccounts') AS nvarchar(MAX)) AS Accounts),'') as Accounts,
                        (SELECT pkit.getparamkit(id,0,0,'TradeTaveVal'))  as TradeTadeVal,
                        (SELECT pkit.getparamkit(id,0,0,'TradeTaveVal.minval'))  as TradeTadeValMin,                        
                        (SELECT pkit.getparamkit(id,0,0,'TradeTaveVal.maxval'))  as TradeTadeValMax,
                        (SELECT pkit.getparamkit(id,0,0,'derOrderAmount'))  as DerivOrderAmount,
                        (SELECT pkit.getparamkit(id,0,0,'derOrderAmount.xval'))  as DerivOrderAmountX,
                        DealerZ
                        FROM users ", false);
            Users = _I.Table;
        }
        
        /// <summary>
        /// Copies every field of the record into a new dictionary keyed by field name; the record
        /// itself is left unchanged.
        /// </summary>
        public static Dictionary<string, object> RecordToDictionary(Record r)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            foreach (var x in r.fields.Keys) {
                o[x] = r[x];
            }
            return o;

        }

        /// <summary>
        /// A null table turns the response into an UnexpectedResult error instead of throwing;
        /// otherwise records is replaced with one dictionary per row.
        /// </summary>
        public static void TableResponseApply(tableresponse response, Table table) {
            if (table == null) {                
                response.msg = "table is null";
                response.errorcode = ErrorCode.UnexpectedResult;
                return;
            }
            response.records = new List<Dictionary<string, object>>();

            foreach (var r in table)
            {
                response.records.Add(RecordToDictionary(r));
            }
        }

        /// <summary>
        /// Adds one new record per dictionary, copying only keys that are columns of t and leaving
        /// the other columns at their new-record values; response.records must be non-null.
        /// </summary>
        public static void TableResponseMerge(tableresponse response, Table t) {
            foreach (var rd in response.records)
            {
                Record r = t.NewRecord();
                foreach (var k in rd.Keys)
                    if (t.Fields.ContainsKey(k))
                        r[k] = rd[k];
                t.Add(r, true);
            }

        }
        /// <summary>
        /// Returns column names ordered by column index: a Fields map of Id to 0 and Name to 1
        /// gives ["Id", "Name"].
        /// </summary>
        public static string[] GetTableFields(Table table) {
            string[] s=new string[table.fields.Count];

            foreach (var kvp in table.Fields)
                s[kvp.Value]=kvp.Key;

            return s;
        }

        /// <summary>
        /// Each array position becomes a column index: Id is column 0, EntryKindZ column 1, and so
        /// on, so reordering shifts the index of every later field.
        /// </summary>
        static string[] EntryFields = new string[] { "Id", "EntryKindZ", "OperationZ", "SubOpZ", "StatusZ", "XStatusZ", "AccountId", "AssetId", "Rate", "Amount", "FilledAmount", "Value", "Booked", "BookedLeft", "Amount2", "Value2", "Data", "XData", "ErrorZ", "Fis", "XFis", "Info", "XInfo", "Instructions", "MonitorSeq", "ParentEntryId", "CreatedByActionId", "SettleAt", "CreditAt", "XId", "ChildEntryId", "LastActionInfo" };
        static string[] BalanceFields = new string[] { "LedgerSeqId", "AssetId", "AvgRate", "Credit", "CreditDebit", "Debit", "Info", "MonitorSeq", "SettleAt", "Value", "ZeroAt", "AccountId", "LedgerCode", "Rate", "Name", "TradeSymbol", "Fis", "UnitDivider", "AssetType", "AceSymbol", "CurrencySymbol", "CurrencyRate" };
        
        private static DSi<int> StringArrayToDict(string[] arr) {
            DSi<int> o = new DSi<int>();
            for (int i = 0; i < arr.Length; i++)
                o.Add(arr[i], i);
            return o;
        }
        /// <summary>
        /// Built on first use and shared by every entry or balance record and table.
        /// </summary>
        static DSi<int> EntryRecordFields;
        static DSi<int> BalanceRecordFields;
        public static Record NewBalanceRecord() {
            if (BalanceRecordFields == null)
                BalanceRecordFields = StringArrayToDict(BalanceFields);
            return new Record(BalanceRecordFields, new object[BalanceRecordFields.Count]);
        } 
        public static Table NewEntryTable() {
            if(EntryRecordFields==null)
                EntryRecordFields=StringArrayToDict(EntryFields);
            // Entry tables are keyed by Id, which ProcessMonitor uses to look up entries.
            return new Table(EntryRecordFields,"Id");
        }
        public static Record NewEntryRecord() {
            if (EntryRecordFields == null)
                EntryRecordFields = StringArrayToDict(EntryFields);
            return new Record(EntryRecordFields, new object[EntryRecordFields.Count]);
        }

        public static Table NewBalanceTable() {
            if (BalanceRecordFields == null)
                BalanceRecordFields = StringArrayToDict(BalanceFields);
            // Balance tables get no key column; rows are found through the LedgerCode_AssetId
            // index added below.
            Table t = new Table(BalanceRecordFields, "");
            AddBalanceTableIndexes(t);
            return t;
        }
        public static void AddBalanceTableIndexes(Table t) {
            // The pair index is what dofiaccount.ProcessBalMonitor queries with a ledger code and
            // an asset.
            t.AddIndex("LedgerCode_AssetId", new string[] { "LedgerCode", "AssetId" });
            t.AddNUIndex("AssetId", new string[] { "AssetId" });
        }

        private static torendb _I = null;

        /// <summary>
        /// Reads the user's trade limits from the Users table loaded by Init, passing 0m as the
        /// fallback to each conversion.
        /// </summary>
        public static void GetMaxTradeValues(string userId, out decimal? val, out decimal? min, out decimal? max,out decimal? derivorderamount,out decimal? derivorderamountx)
        {
            val = min = max = derivorderamountx = derivorderamount = null;
            Record uRec=Users[userId];
            val=uRec["TradeTadeVal"].To<decimal>(0m);
            min=uRec["TradeTadeValMin"].To<decimal>(0m);
            max=uRec["TradeTadeValMax"].To<decimal>(0m);
            derivorderamount=uRec["DerivOrderAmount"].To<decimal>(0m);
            derivorderamountx=uRec["DerivOrderAmountX"].To<decimal>(0m);
        }
    }
}
