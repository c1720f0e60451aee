/*
 * Round-trips response types through their JSON text and their Parse methods, and checks the
 * RecordMonitor helpers. It also captures the console to see that the log calls write there. The
 * last test checks, by reflection, that every WebGet operation of ITrade and IAction takes only
 * parameters that QueryStringConverter can convert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using fastJSON;
using Lanralin;
using pelvovel;
using quavorio;
using syvizo;
using Xunit;

public class JsonTests
{
    [Fact]
    public void ResponsesComeBackThroughTheirParse()
    {
        var when = new DateTime(2026, 1, 2, 3, 4, 5);
        var m = new monitorresponse { userId = "u", errorcode = ErrorCode.BadToken, msg = null };
        m.notifications.Add(new RecordMonitor("entry", "new", 5, new Dictionary<string, object> {
            { "Id", 7L }, { "Rate", 1.5 }, { "Info", "x" }, { "At", when } }));
        // The implicit string conversion gives the JSON, and msg is written as null rather than
        // left out.
        string text = m;
        Assert.Contains("\"msg\":null", text);
        Assert.DoesNotContain("Ok", text);
        var back = monitorresponse.Parse(text);
        Assert.Equal(ErrorCode.BadToken, back.errorcode);
        Assert.Equal("u", back.userId);
        var n = back.notifications[0];
        // Revision comes back as the long 5L, and each value keeps its type: long, double, string
        // and DateTime.
        Assert.Equal(new object[] { "entry", "new", 5L }, new object[] { n.Type, n.Operation, n.Revision });
        // Values written as "Id" and "Rate" are found as "id" and "rate", so value lookup ignores
        // case.
        Assert.Equal(7L, n["id"]);
        Assert.Equal(1.5, n["rate"]);
        Assert.Equal("x", n["Info"]);
        Assert.Equal(when, n["at"]);

        // accountsresponse goes out through json.stringify and comes back through Parse with count
        // and the one AccountInfo intact.
        var accounts = accountsresponse.Parse(json.stringify(new accountsresponse { count = 1, accounts = new[] { new AccountInfo(3, "n", "USD") } }));
        Assert.Equal(new object[] { 1, 3, "n", "USD" }, new object[] { accounts.count, accounts.accounts[0].Id, accounts.accounts[0].Name, accounts.accounts[0].Currency });
    }

    [Fact]
    public void AllowedTradeValsParsesItsOwnType()
    {
        // This Parse takes an allowedtradevals instance, not text. The null in derivorderamountx
        // comes back as null.
        allowedtradevals back = allowedtradevals.Parse(new allowedtradevals { maxval = 1, minpct = 2, maxpct = 3, derivorderamount = 4, derivorderamountx = null });
        Assert.Equal(new decimal?[] { 1, 2, 3, 4, null }, new[] { back.maxval, back.minpct, back.maxpct, back.derivorderamount, back.derivorderamountx });
    }

    [Fact]
    public void RecordMonitorTimeInfoIndexerAndAccount()
    {
        var t = new DateTime(2026, 1, 1);
        var m = new RecordMonitor("entry", "new", 1, new Dictionary<string, object> {
            { "BroadcastTimestamp", t }, { "recvTimestamp", t.AddMilliseconds(12) },
            { "StartProcessTimeStamp", t.AddMilliseconds(15) }, { "AccountId", "42" } });
        // Without EndProcessTimeStamp, TimeInfo gives the missing marker.
        Assert.Equal("-missing-info-", m.TimeInfo);
        m.Values["EndProcessTimeStamp"] = t.AddMilliseconds(55);
        // The stamps sit 12, 15 and 55 ms after the broadcast stamp, so the last three parts are
        // the gaps 12, 3 and 40. The key "recvTimestamp" is found despite its lower-case r.
        Assert.Equal("0;12;3;40;", m.TimeInfo);
        Assert.Null(m["nothing"]);
        // Account turns the text "42" into 42. An empty RecordMonitor gives null.
        Assert.Equal(42, m.Account());
        Assert.Null(new RecordMonitor().Account());
    }

    [Fact]
    public void LogAliasesReachLogger()
    {
        var old = Console.Out;
        var w = new StringWriter();
        // Console output is captured and restored in finally. Each expected line must then appear
        // in the captured text.
        Console.SetOut(w);
        try
        {
            log.I("i {0}", 1);
            log.W("w {0}", 2);
            log.E("e {0}", 3);
            log.V("v {0}", 4);
            log.X(new Exception("boom"));
        }
        finally { Console.SetOut(old); }
        var s = w.ToString();
        foreach (var line in new[] { "INFO i 1", "WARNING w 2", "ERROR e 3", "VERBOSE v 4", "EXCEPTION System.Exception: boom" })
            Assert.Contains(line, s);
    }

    [Fact]
    public void GetOperationsTakeOnlyQueryStringValues()
    {
        var query = new QueryStringConverter();
        foreach (var m in typeof(ITrade).GetMethods().Concat(typeof(IAction).GetMethods()).Where(m => m.IsDefined(typeof(WebGetAttribute), false)))
            foreach (var p in m.GetParameters())
                Assert.True(query.CanConvert(p.ParameterType), m.Name + "(" + p.Name + ")");
    }
}
