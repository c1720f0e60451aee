// The library as a caller uses it: the schema loaded through DB, torendb's reference tables, and an
// account fetched, then kept current by notifications. run.sh starts it with the SQL Server stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using fastJSON;
using Lanralin.SqlDB;
using pelvovel;
using syvizo;

/// <summary>
/// The Fetcher's parse strings each hold one records array that is merged into the account's table:
/// one order and one balance row, both at MonitorSeq 1, below the MonitorSeq 2 to 4 of the
/// notifications in Main.
/// </summary>
class Program
{
    class Fetcher : IAccountFetcher
    {
        // What the trade service would answer for the account's orders and balances.
        public void Fetch(string token, dofiaccount acc)
        {
            torendb.TableResponseMerge(tableresponse.Parse("{\"records\":[{\"Id\":1,\"EntryKindZ\":\"order\",\"OperationZ\":\"BUY\",\"AssetId\":2,\"Amount\":100,\"Rate\":1.08,\"MonitorSeq\":1,\"CreatedByActionId\":500}]}"), acc.orders);
            torendb.TableResponseMerge(tableresponse.Parse("{\"records\":[{\"LedgerSeqId\":1,\"LedgerCode\":\"b\",\"AssetId\":1,\"Value\":10000,\"MonitorSeq\":1}]}"), acc.balances);
        }
    }

    /// <summary>
    /// Builds a notification from name/value pairs taken in turn. Note("entry", "update", 3, "Id",
    /// 2L) gives the values {Id: 2L}; an odd count of values throws IndexOutOfRangeException when
    /// the last name has no value after it.
    /// </summary>
    static RecordMonitor Note(string type, string op, long revision, params object[] values)
    {
        var v = new Dictionary<string, object>();
        for (int i = 0; i < values.Length; i += 2) v[(string)values[i]] = values[i + 1];
        return new RecordMonitor(type, op, revision, v);
    }

    static void Main(string[] args)
    {
        using (var db = new DB(args[0]))
        {
            // GO only separates batches and is not SQL itself, so the script is split at each line
            // holding nothing but GO, and blank pieces are skipped rather than sent.
            foreach (var batch in Regex.Split(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pelvovel", "torendb.sql")), @"^\s*GO\s*$", RegexOptions.Multiline))
                if (batch.Trim() != "") db.go(batch);
            db.A(1).B("USD").go("insert into Assets (Id, Symbol) values (@A, @B)");
            db.A(2).B("EUR").go("insert into Assets (Id, Symbol) values (@A, @B)");
            db.Clear();
            db.A(10).B("Main").C(false).go("insert into Accounts values (@A, @B, 'USD', @C, 0)");
            db.A(11).B("Shadow").C(true).go("insert into Accounts values (@A, @B, 'USD', @C, 0)");
            db.Clear();
            db.ID(1).Name("dana").go("insert into users values (@ID, @Name, 'DEALER')");
            // Each entry is split at '=' into a name and a value, so "TradeTaveVal.minval=100"
            // inserts the name "TradeTaveVal.minval" with the value "100".
            foreach (var p in new[] { "useraccounts=10", "TradeTaveVal=50000", "TradeTaveVal.minval=100", "TradeTaveVal.maxval=25000" })
                db.Name(p.Split('=')[0]).Val(p.Split('=')[1]).go("insert into UserParams values (@ID, 0, 0, @Name, @Val)");
        }

        // Runs after the seeding connection has been disposed at the end of the using block, and
        // uses the same connection string.
        torendb.Init(args[0]);
        Console.WriteLine("accounts: " + string.Join("; ", torendb.Accounts.Select(r => r.ToString())));
        Console.WriteLine("user: " + torendb.Users["dana"]);
        decimal? val, min, max, deriv, derivx;
        torendb.GetMaxTradeValues("dana", out val, out min, out max, out deriv, out derivx);
        Console.WriteLine("trade limits: " + json.stringify(new allowedtradevals { maxval = val, minpct = min, maxpct = max, derivorderamount = deriv, derivorderamountx = derivx }));

        // Account 10 is the row inserted above with the name Main.
        var acc = new dofiaccount(torendb.Accounts[10]);
        acc.Fetch("token", new Fetcher());
        bool requeue;
        // Revisions run 2 to 5 in order: order 2 is created, then marked filled for its full 50.
        // The balance of asset 1 (USD) then moves from the fetched 10000 to 10054, and the
        // account's equity follows it.
        acc.ProcessMonitor(Note("entry", "new", 2, "Id", 2L, "EntryKindZ", "order", "StatusZ", "open", "OperationZ", "SELL", "AssetId", 2, "Amount", 50m, "MonitorSeq", 2, "CreatedByActionId", 501L), out requeue);
        acc.ProcessMonitor(Note("entry", "update", 3, "Id", 2L, "EntryKindZ", "order", "StatusZ", "filled", "FilledAmount", 50m, "MonitorSeq", 3), out requeue);
        acc.ProcessMonitor(Note("balance", "update", 4, "LedgerSeqId", 1, "LedgerCode", "b", "AssetId", 1, "Value", 10054m, "MonitorSeq", 4), out requeue);
        acc.ProcessMonitor(Note("account", "update", 5, "Equity", 10054.0, "Margin", 0.0), out requeue);

        Console.WriteLine("account: " + acc.Description + ", state " + acc.CurrentState);
        // Each table is printed by applying it to a fresh, empty tableresponse and converting that
        // to a string.
        foreach (var t in new[] { acc.orders, acc.balances })
        {
            var resp = new tableresponse();
            torendb.TableResponseApply(resp, t);
            Console.WriteLine((string)resp);
        }
        // CalcData is copied into a new Dictionary<string, double> for the calcresponse.
        Console.WriteLine((string)new calcresponse { calcData = new Dictionary<string, double>(acc.CalcData) });
    }
}
