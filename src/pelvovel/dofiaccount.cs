/*
 * Holds one account's in-memory state: the trade, order and balance tables, calculated values and
 * an action-to-entry map, all kept current by applying monitor messages. Fetch fills the tables
 * through an IAccountFetcher and sets CurrentState. Purge empties them and records a revision
 * below which ProcessMonitor drops messages. ProcessMonitor sends each message by type to
 * ProcessCalc, to ProcessBalMonitor or to its own entry handling. Entry and balance changes are
 * applied only when their revision is newer than the MonitorSeq stored in the record, so late
 * messages are ignored, and LastUpdateTime is stamped after each applied change.
 */
using Lanralin.SqlDB;
using Lanralin.Collections;
using syvizo;
using quavorio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Lanralin;

namespace pelvovel {
    public class dofiaccount {
        public readonly int Id;
        public readonly string Name;
        public readonly string Currency;
        /// <summary>
        /// Source row when the account is built from a Record; the other constructors leave it
        /// null, so the Record property returns null for them.
        /// </summary>
        Record accountRec;
        public DateTime LastUpdateTime;
        /// <summary>
        /// Set by Purge; ProcessMonitor returns null for any message whose Revision is below it.
        /// </summary>
        public long PurgeRevision;//last revision

        /// <summary>
        /// Entry tables are keyed by Id, and ProcessMonitor picks trades or orders from a message's
        /// EntryKindZ; balances is indexed by LedgerCode and AssetId, which ProcessBalMonitor uses
        /// to find rows.
        /// </summary>
        public Table trades = torendb.NewEntryTable();
        public Table orders = torendb.NewEntryTable();
        public Table balances = torendb.NewBalanceTable();

        /// <summary>
        /// Init while a fetch runs, Loaded after a successful fetch, Dirty after a failed fetch or
        /// a Purge.
        /// </summary>
        public enum State { Init, Loaded, Dirty }
        public State CurrentState;

        public string Error;
        
        /// <summary>
        /// Revision of the last accepted calc message; starting at long.MinValue lets the first one
        /// through whatever its revision.
        /// </summary>
        long CalcRevision = long.MinValue;
        public DSi<double> CalcData = new DSi<double>();
        /// <summary>
        /// Filled from new entry messages and by MapAction2Entry; the first entry seen for an
        /// action id is kept and later ones are not added.
        /// </summary>
        public Dictionary<long, long> action2Entry = new Dictionary<long, long>(); //map agent action => order entry
        /// <summary>
        /// Guards table lookup and insertion of new entries in ProcessMonitor.
        /// </summary>
        object locker = new object();
        public DateTime LastProcessCalc = DateTime.MinValue;
        /// <summary>
        /// Name falls back to the id text, and a blank or whitespace name becomes "account:" plus
        /// the id, so Id 7 with an empty Descp is named "account:7".
        /// </summary>
        public dofiaccount(Record _recAccount) {
            this.accountRec = _recAccount;
            Id = _recAccount["Id"].To<int>();
            Name = _recAccount["Descp"].To<string>(Id.ToString());
            if (this.Name.Trim().Length == 0)
                this.Name = "account:" + this.Id;
            this.Currency=_recAccount["CurrencyZ"].To<string>();
        }

        public dofiaccount(int _id, string _name, string _currency) {
            Id = _id;
            Name = _name ?? _id.ToString();
            Currency = _currency;
        }
        public dofiaccount(AccountInfo accinfo):this(accinfo.Id, accinfo.Name, accinfo.Currency) { }
        
        /// <summary>
        /// With -1 stored, the next calc message of revision -1 or higher passes the age check in
        /// ProcessCalc.
        /// </summary>
        public void ResetCalcRevision() { CalcRevision = -1L;  }

        
        public string Description { get { return string.Format("{0}, {1}, currency={2}", this.Id, this.Name, this.Currency); } }
        public Record Record { get { return accountRec; } }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
        /// <summary>
        /// Runs the fetcher against this account and records the outcome in CurrentState and Error
        /// instead of throwing.
        /// </summary>
        public void Fetch(string token, IAccountFetcher fetcher)
        {
            try {                
                this.CurrentState=State.Init;
                fetcher.Fetch(token, this);
                // A fetcher that leaves any table null makes the fetch fail, so the account ends
                // in Dirty.
                if (balances == null || orders == null || trades == null) throw (E)"fail fetch balances/orders/trades  (empty tables)";
                CurrentState = State.Loaded;
            }
            catch (Exception ex) {
                CurrentState = State.Dirty;
                Error = "fail fetched. " + ex.Message;
                Logger.WriteError("<dofiaccount:{0}> fail fetch. reason:{1}", this.Id, ex.Message);
               
            }
        }
        /// <summary>
        /// Marks the account Dirty and empties its data; because PurgeRevision is stored, messages
        /// with an older revision are dropped afterwards.
        /// </summary>
        public void Purge(long revision) {
            CurrentState = State.Dirty;
            this.PurgeRevision = revision;

            lock (balances) balances.Clear();
            lock (orders) orders.Clear();
            lock (trades) trades.Clear();
            this.CalcData.Clear();
            
        }
        /// <summary>
        /// Returned for account messages, so a handled calc update gives a non-null result while
        /// ignored messages give null.
        /// </summary>
        static Record emptyRec=new Record(new Dictionary<string,int>(), null);
        
        /// <summary>
        /// Returns the changed record, emptyRec for calc messages, or null when the message is
        /// ignored. It sets reEnqueue when an update arrives before its entry exists. It throws on
        /// an unknown type or operation and on a stored record lacking MonitorSeq.
        /// </summary>
        public Record ProcessMonitor(RecordMonitor mm, out bool reEnqueue) {
            reEnqueue = false;
            // Messages older than the last Purge refer to data that was discarded.
            if (mm.Revision<PurgeRevision)
                return null;
            if (mm.Type == "account") {
                ProcessCalc(mm);
                return emptyRec;
            }
            if (mm.Type == "balance")
                return ProcessBalMonitor(mm);
            if (mm.Type != "entry")                 
                throw (E)"oops...unexpected monitor type";

            bool requeue = false;
            // A "reque" key marks a message that was already sent back once.
            if (mm.ValuesI.ContainsKey("reque")) {
                requeue = true;
                Logger.WriteInfo("reque record {0}", mm.ValuesI["Id"].To<long>()); 
            }
            long eid=mm.ValuesI["Id"].To<long>();
            long seq=mm.Revision;             
            Logger.WriteVerbose("account {0} processing {1}, entry={2}",this.Id,mm,eid);            
            
            string entryKind;
            Table t;
            Record r;            
            int lastSeq;
            bool purged;
            lock (locker) {
                t = GetAccountTable(mm, out entryKind);
            }
            if (t == null)
            {
                Logger.WriteInfo("account {0} ignore monitor {1}, entry={2}/{3}", this.Id,mm, eid,entryKind);
                return null;
            }
            r = null;
            if (t.Has(eid)) r = t[eid];
            
            // An unseen entry gets -1, so any non-negative revision passes; a stored record
            // without MonitorSeq yields int.MinValue and throws.
            lastSeq = r != null? r["MonitorSeq", int.MinValue] : -1;
            if (lastSeq == int.MinValue)
                throw (E)"oops...missing sequence in record";
            
            // Equal revisions count as duplicates: with MonitorSeq 12 stored, revisions 12 and 10
            // are both dropped. A stored value of 0 or -1 reaching this branch throws instead.
            if (lastSeq>=seq)
            {
                if (lastSeq <= 0)
                    throw (E)"wtf...bad sequences";
                Logger.WriteWarning("{0} / {1}, #entry-ignore: ignored with old seq ({2}<{3})", mm, entryKind, seq, lastSeq);
                return null;
            }
            
            // A purged update for an unknown entry is not re-queued; it is ignored.
            purged = mm.ValuesI["statusz"].To<string>() == "purged";

            // A new entry must not exist yet; it is created with only Id set and added to the
            // table first, and the copy loop below fills its remaining fields.
            if (mm.Operation == "new") {
                if (r != null) throw (E) "oops...monitor new entry with exists record";
                r = torendb.NewEntryRecord();
                r["Id"] = mm.ValuesI["Id"].To<long>();
                lock (locker)
                {
                    t.Add(r, true);
                }
            }
            else if (mm.Operation != "update")
                throw (E) "oops..bad monitor op";

            // An update for an entry not yet in the table asks the caller to queue the message
            // again, but a message already marked "reque" throws instead of asking a second time.
            if (r==null && !purged)
            {
                if (requeue)
                    throw (E)("fail treat requeue " + mm.ValuesI["Id"].To<long>());
                reEnqueue = true;
                return null;
            }
            if (r == null) return null;
            

            Logger.WriteInfo("!account:{0} processes {1} , entry={2}/{3}", this.Id, mm, eid, entryKind);
            // Copies every message value whose key is a column of the entry schema, except Id;
            // other keys are dropped. A MonitorSeq value in the message is copied too, and the
            // next revision check compares against it.
            foreach(var k in mm.ValuesI.Keys)
                if (k!="Id" && r.fields.ContainsKey(k)) 
                    r[k]=mm.ValuesI[k];

            //some analysing
            if (mm.Operation == "new")
            {
                // Records which entry a new message's creating action produced, keeping any
                // earlier mapping for the same action.
                long aid = r["CreatedByActionId"].To<long>();
                if (!action2Entry.ContainsKey(aid))                
                    action2Entry.Add(aid, eid);                
            }

            this.LastUpdateTime = DateTime.Now;

            return r;
        }

        /// <summary>
        /// Applies a balance message to the row for its ledger code and asset, creating the row if
        /// needed; returns the row, or null when the message is ignored.
        /// </summary>
        public Record ProcessBalMonitor(RecordMonitor m)
        {
            long seq = m.Revision;
            string code = m.ValuesI["LedgerCode"].To<string>();

            // The ledger code passes only if it occurs within "brhac", so single letters such as
            // "b" or "c" are kept and other codes return null.
            if (!"brhac".Contains(code))
                return null;
            string asset = m.ValuesI["AssetId"].To<string>();
            
            Logger.WriteInfo("balance processing for {0}, {1}, ledger={2}/{3}", this.Id, m, code,asset);            



            // Finds the existing row through the LedgerCode_AssetId index built by
            // torendb.NewBalanceTable.
            Record r = balances["LedgerCode_AssetId", code, asset];
            bool update = r != null;
            
            int lastSeq = r != null? r["MonitorSeq",  int.MinValue] : -1;
            if (lastSeq == int.MinValue)
                throw (E)"oops...missing sequence in record";

            // Unlike entries, an equal revision is applied again; only a strictly older one is
            // dropped.
            if (lastSeq > seq)
            {
                if (lastSeq <= 0)
                    throw (E)"wtf...bad sequences";
                Logger.WriteWarning("{0}/{1}, #balance-ignore: ignored with old seq ({2}<{3})", code, asset, seq, lastSeq);
                return null;
            }
            if (r == null) 
                r = torendb.NewBalanceRecord();

            foreach (var k in m.ValuesI.Keys)
            {
                if (update && k==(rx)(rx_i)"^LedgerId|AssetId|LedgerCode$" ) continue;
                if (r.fields.ContainsKey(k))
                    r[k] = m.ValuesI[k];
            }

            // New rows are added only after their fields are copied, so the table indexes see the
            // final LedgerCode and AssetId.
            if (!update) 
            {
                Logger.WriteInfo("!balance new . account={0}, asset={1}, kedger={2}", this.Id, asset, code);
                balances.Add(r, true);                
            }
            else
                Logger.WriteInfo("!balance update . account={0}, asset={1}, ledger={2}", this.Id, asset, code);

            this.LastUpdateTime = DateTime.Now;
            return r;
        }

        
        /// <summary>
        /// Stores a calc message's values as doubles in CalcData when its revision is not older
        /// than the last one accepted.
        /// </summary>
        public void ProcessCalc(RecordMonitor m)
        {
            long seq = m.Revision;
            // Revision 0 restarts the sequence, so it is accepted even after higher revisions.
            if (seq == 0) {
                Logger.WriteInfo("<{0}:calc> Reset BraridorCalc Revision",this.Id);                                                
                CalcRevision = -1L;
            }
            if (CalcRevision > seq)
            {
                Logger.WriteWarning("ignore calc revision. too old {0}<{1}", seq, CalcRevision);
                return;
            }
            // The revision and the values are updated together under the CalcData lock.
            lock (CalcData)
            {
                CalcRevision = seq;
                foreach (var k in m.Values)
                {
                    if (k.Key == (rx)(rx_i)"time") continue;
                    CalcData[k.Key] = k.Value.To<double>();
                }
                LastProcessCalc = DateTime.Now;
                Logger.WriteInfo("CalcData processed for {0}",this.Id);                                                
            }
            this.LastUpdateTime = DateTime.Now;
        }
       
        /// <summary>
        /// Returns trades or orders according to the message's EntryKindZ, or null for any other
        /// kind, which ProcessMonitor logs and ignores.
        /// </summary>
        Table GetAccountTable(RecordMonitor m, out string entryZ) {
            entryZ = m.ValuesI["EntryKindZ"].To<string>();
            if (entryZ  == (rx)(rx_i)"^trade$") return trades;
            if (entryZ  == (rx)(rx_i)"^order$") return orders;
            return null;
        }

        /// <summary>
        /// Rebuilds action-to-entry links from the order table only, for example after a fetch;
        /// links that already exist are left unchanged.
        /// </summary>
        public void MapAction2Entry()
        {
            foreach (var r in orders.recs) { 
                long ag_a = r["CreatedByActionId"].To<long>();
                if (!action2Entry.ContainsKey(ag_a))
                    action2Entry.Add(ag_a, r["Id"].To<long>());
            }                        
        }
    }
}
