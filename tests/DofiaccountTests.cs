/*
 * Feeds hand-built RecordMonitor notifications to dofiaccount.ProcessMonitor and checks how its
 * orders, trades, balances, action2Entry and CalcData change. Entry and Balance build a
 * notification from base values plus name/value pairs, setting MonitorSeq equal to the revision.
 * Apply runs ProcessMonitor and fails the test if a requeue is asked for. Other tests cover the
 * requeue path, Purge and Fetch, using a Fetcher whose delegate either loads records or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin;
using Lanralin.SqlDB;
using pelvovel;
using syvizo;
using Xunit;
using Record = Lanralin.SqlDB.Record;

public class DofiaccountTests
{
    /// <summary>
    /// more is read as alternating name and value, so it needs an even length. A pair overrides a
    /// base value of the same name, for example "StatusZ", "purged".
    /// </summary>
    internal static RecordMonitor Entry(string op, long rev, long id, string kind, params object[] more)
    {
        var v = new Dictionary<string, object> { { "Id", id }, { "EntryKindZ", kind }, { "StatusZ", "open" }, { "MonitorSeq", rev } };
        for (int i = 0; i < more.Length; i += 2) v[(string)more[i]] = more[i + 1];
        return new RecordMonitor("entry", op, rev, v);
    }
    /// <summary>
    /// Every balance notification is an update keyed on LedgerCode "b" and AssetId 5 unless a pair
    /// overrides them.
    /// </summary>
    internal static RecordMonitor Balance(long rev, params object[] more)
    {
        var v = new Dictionary<string, object> { { "LedgerCode", "b" }, { "AssetId", 5 }, { "MonitorSeq", rev } };
        for (int i = 0; i < more.Length; i += 2) v[(string)more[i]] = more[i + 1];
        return new RecordMonitor("balance", "update", rev, v);
    }
    static Record Apply(dofiaccount a, RecordMonitor m)
    {
        bool requeue;
        var r = a.ProcessMonitor(m, out requeue);
        Assert.False(requeue);
        return r;
    }

    [Fact]
    public void EntriesAreAddedUpdatedAndOldOnesIgnored()
    {
        var a = new dofiaccount(1, null, "USD");
        // Kind "Order" here and "order" below reach the same table, so the kind is matched without
        // regard to case. The order is stored under the long id 100, and action 9 maps to it.
        var r = Apply(a, Entry("new", 5, 100, "Order", "CreatedByActionId", 9L, "Amount", 10m));
        Assert.Same(r, a.orders[100L]);
        Assert.Equal(100L, a.action2Entry[9]);
        // Revision 6 is newer than 5, so the same record object is changed in place.
        Assert.Same(r, Apply(a, Entry("update", 6, 100, "order", "Amount", 20m)));
        Assert.Equal(20m, r["Amount"]);
        // Revision 4 is older than the stored 6, so the update is dropped and gives null.
        Assert.Null(Apply(a, Entry("update", 4, 100, "order", "Amount", 30m)));
        Assert.Equal(20m, r["Amount"]);

        Assert.NotNull(Apply(a, Entry("new", 8, 300, "trade")));
        Assert.True(a.trades.Has(300L));
        // A "cash" entry gives null and is not stored with the orders.
        Assert.Null(Apply(a, Entry("new", 9, 400, "cash")));
        Assert.Equal(1, a.orders.Count);
    }

    [Fact]
    public void UpdateBeforeItsEntryIsRequeuedOnce()
    {
        var a = new dofiaccount(1, "a", "USD");
        bool requeue;
        // An update for an id that is not yet known gives null and asks for a requeue.
        Assert.Null(a.ProcessMonitor(Entry("update", 7, 200, "order"), out requeue));
        Assert.True(requeue);
        // The pair "reque" marks the second pass. The test expects a throw on that pass rather
        // than another requeue.
        var again = Entry("update", 7, 200, "order", "reque", 1);
        Assert.Equal("fail treat requeue 200", Assert.Throws<E>(() => a.ProcessMonitor(again, out requeue)).Message);
        // A purged-status update for an unknown entry gives null and stores nothing.
        Assert.Null(Apply(a, Entry("update", 8, 200, "order", "StatusZ", "purged")));
        Assert.Equal(0, a.orders.Count);
    }

    [Fact]
    public void BalancesAndCalcData()
    {
        var a = new dofiaccount(1, "a", "USD");
        var b = Apply(a, Balance(3, "LedgerSeqId", 1, "Value", 5m));
        Assert.Same(b, Apply(a, Balance(4, "LedgerSeqId", 2, "Value", 7m)));
        // The index is looked up with the text "5", though the stored AssetId is the int 5.
        Assert.Equal(7m, a.balances["LedgerCode_AssetId", "b", "5"]["Value"]);
        Assert.Equal(1, a.balances.Count);
        // Revision 3 is older than the stored 4, so the update is dropped.
        Assert.Null(Apply(a, Balance(3, "Value", 1m)));
        Assert.Null(Apply(a, Balance(9, "LedgerCode", "x")));

        var keyless = new dofiaccount(2, "k", "USD");
        // These balances carry no LedgerSeqId, yet the second one still matches the first on
        // LedgerCode and AssetId, leaving one record.
        var first = Apply(keyless, Balance(3, "Value", 5m));
        Assert.Same(first, Apply(keyless, Balance(4, "Value", 7m)));
        Assert.Equal(1, keyless.balances.Count);

        Assert.NotNull(Apply(a, new RecordMonitor("account", "update", 10, new Dictionary<string, object> { { "Equity", 100.5 }, { "Time", DateTime.Now } })));
        // The CalcData lookup by "equity" finds "Equity", so its keys ignore case. Time is not
        // copied into it.
        Assert.Equal(100.5, a.CalcData["equity"]);
        Assert.False(a.CalcData.ContainsKey("time"));
        // Revision 5 is below the 10 already applied, so Equity stays 100.5.
        Apply(a, new RecordMonitor("account", "update", 5, new Dictionary<string, object> { { "Equity", 1.0 } }));
        Assert.Equal(100.5, a.CalcData["Equity"]);
        // Revision 0 is applied anyway, so Equity becomes 2.0.
        Apply(a, new RecordMonitor("account", "update", 0, new Dictionary<string, object> { { "Equity", 2.0 } }));
        Assert.Equal(2.0, a.CalcData["Equity"]);
    }

    [Fact]
    public void PurgeClearsAndDropsOlderNotifications()
    {
        var a = new dofiaccount(1, "a", "USD");
        Apply(a, Entry("new", 5, 100, "order"));
        a.CalcData["x"] = 1;
        // After Purge(50), the account is Dirty, orders and CalcData are empty, and an entry at
        // revision 40 is ignored.
        a.Purge(50);
        Assert.Equal(dofiaccount.State.Dirty, a.CurrentState);
        Assert.Equal(0, a.orders.Count + a.CalcData.Count);
        Assert.Null(Apply(a, Entry("new", 40, 101, "order")));
        Assert.Equal(0, a.orders.Count);
    }

    /// <summary>
    /// Fetch hands the account to Do, so each test decides whether loading succeeds or throws.
    /// </summary>
    class Fetcher : IAccountFetcher
    {
        public Action<dofiaccount> Do;
        public void Fetch(string token, dofiaccount acc) { Do(acc); }
    }

    [Fact]
    public void FetchLoadsOrRecordsTheError()
    {
        // The blank Descp " " yields the name "account:5".
        var a = new dofiaccount(new Record(TableTests.F("Id", "Descp", "CurrencyZ"), new object[] { 5, " ", "EUR" }));
        Assert.Equal(new object[] { 5, "account:5", "EUR" }, new object[] { a.Id, a.Name, a.Currency });
        a.Fetch("t", new Fetcher { Do = acc => {
            var r = torendb.NewEntryRecord();
            r["Id"] = 1L; r["CreatedByActionId"] = 77L;
            acc.orders.Add(r);
        } });
        Assert.Equal(dofiaccount.State.Loaded, a.CurrentState);
        // MapAction2Entry rebuilds the map from the loaded orders, so action 77 points to entry 1.
        a.MapAction2Entry();
        Assert.Equal(1L, a.action2Entry[77]);

        // When loading throws, the account is Dirty and Error holds "fail fetched. " plus the
        // message.
        a.Fetch("t", new Fetcher { Do = acc => { throw new Exception("boom"); } });
        Assert.Equal(dofiaccount.State.Dirty, a.CurrentState);
        Assert.Equal("fail fetched. boom", a.Error);
    }
}
