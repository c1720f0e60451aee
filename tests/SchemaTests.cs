/*
 * Runs against the same shared database as DBTests through the "db" collection. One test checks
 * that run gives a stored procedure's RETURN value while the procedure's insert still takes
 * effect. The other builds the schema from the torendb.sql script and inserts assets, accounts,
 * users and user parameters. It then checks what torendb.Init loads and what GetMaxTradeValues
 * derives for a user.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lanralin.SqlDB;
using pelvovel;
using Xunit;

[Collection("db")]
public class SchemaTests
{
    readonly StandIn sql;
    public SchemaTests(StandIn sql) { this.sql = sql; }

    [Fact]
    public void RunGivesTheProcedureReturnValue()
    {
        using (var db = new DB(sql.ConnectionString))
        {
            db.go("create table runs (Total int)");
            db.go("CREATE PROCEDURE addup @a int, @b int AS INSERT INTO runs VALUES (@a + @b) RETURN @a * @b");
            // With @A as 4 and 3, addup returns 4 * 3 = 12 through run and inserts 4 + 3 = 7 into
            // runs.
            Assert.Equal(12, db.A(4).run("addup @A, 3"));
            db.Clear();
            Assert.Equal(7, (int)db.go("select Total from runs"));
        }
    }

    [Fact]
    public void InitLoadsTheReferenceTables()
    {
        using (var db = new DB(sql.ConnectionString))
        {
            // The script is split on lines holding only GO, because GO separates batches and is
            // not SQL itself. Blank batches are skipped.
            foreach (var batch in Regex.Split(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pelvovel", "torendb.sql")), @"^\s*GO\s*$", RegexOptions.Multiline))
                if (batch.Trim() != "") db.go(batch);
            db.go("insert into Assets (Id, Symbol) values (1, 'USD'), (2, 'EUR')");
            foreach (var a in new object[][] { new object[] { 10, "main", false, false }, new object[] { 11, "shadow", true, false }, new object[] { 12, "internal", false, true }, new object[] { 13, null, false, false } })
                db.A(a[0]).B(a[1]).C(a[2]).D(a[3]).go("insert into Accounts values (@A, @B, 'USD', @C, @D)");
            db.Clear();
            db.go("insert into users values (1, 'alice', 'D1'), (2, 'bob', null)");
            foreach (var p in new[] { "useraccounts=10,13", "TradeTaveVal=1000.5", "TradeTaveVal.minval=5", "derOrderAmount=7", "derOrderAmount.xval=2" })
                db.Name(p.Split('=')[0]).Val(p.Split('=')[1]).go("insert into UserParams values (1, 0, 0, @Name, @Val)");
        }
        torendb.Init(sql.ConnectionString);
        Assert.Equal("USD", torendb.Assets[1]["Symbol"]);
        // Only 10 and 13 are loaded: the accounts with either bit value set are left out, while
        // the null name of 13 does not matter.
        Assert.Equal(new object[] { 10, 13 }, torendb.Accounts.Keys.Cast<object>().OrderBy(k => k));
        Assert.Equal("10,13", torendb.Users["alice"]["Accounts"]);
        // bob has no useraccounts parameter, so his Accounts is the empty string.
        Assert.Equal("", torendb.Users["bob"]["Accounts"]);
        Assert.Equal("D1", torendb.Users["alice"]["DealerZ"]);
        decimal? val, min, max, deriv, derivx;
        torendb.GetMaxTradeValues("alice", out val, out min, out max, out deriv, out derivx);
        // The parameters set val, min, deriv and derivx. Max is expected to be 0 because no
        // parameter supplies it.
        Assert.Equal(new decimal?[] { 1000.5m, 5m, 0m, 7m, 2m }, new[] { val, min, max, deriv, derivx });
    }
}
