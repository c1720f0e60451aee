/*
 * Runs the DB wrapper against the live server from the StandIn fixture and checks each result
 * through its assertions. Every test creates its own tables and binds parameters, then runs
 * statements with go and reads back the first value, the buffered Table, the enumerator, the
 * affected-row count and the error text. All classes in the "db" collection share one StandIn and
 * so one database, which is why each test uses its own table names. Parameters stay bound after a
 * statement runs, so the tests call Clear before the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lanralin.SqlDB;
using Xunit;
using Record = Lanralin.SqlDB.Record;

/// <summary>
/// xUnit builds one StandIn for the "db" collection and passes that same instance to this
/// constructor and to SchemaTests.
/// </summary>
[Collection("db")]
public class DBTests
{
    readonly StandIn sql;
    public DBTests(StandIn sql) { this.sql = sql; }

    class Row { public int Id = 3; public string Name { get; set; } = "three"; }

    [Fact]
    public void GoGivesTheFirstValueTheTableAndTheRows()
    {
        var db = new DB(sql.ConnectionString);
        {
            // g1 holds int, nvarchar, decimal, datetime, float, bit and bigint columns, so the row
            // check further down can compare each against int, string, decimal, DateTime, double,
            // bool and long.
            db.go("create table g1 (Id int primary key, Name nvarchar(50), Px decimal(18,4), At datetime, F float, B bit, Big bigint)");
            // Names are accepted with or without a leading @, and the insert refers to both as @Id
            // and @Name. 1L << 40 is 1099511627776, which is too large for int, so the value has
            // to come back as long.
            db.Parm("Id", 1).Parm("@Name", "one").Parm("Px", 1.5m).Parm("At", new DateTime(2026, 1, 2, 3, 4, 5)).Parm("F", 2.5).Parm("B", true).Parm("Big", 1L << 40);
            // For an insert, the result cast to int is expected to be the one row written.
            Assert.Equal(1, (int)db.go("insert into g1 values (@Id, @Name, @Px, @At, @F, @B, @Big)"));
            // The parameters are cleared because a statement that names none of the still-bound
            // parameters makes go throw, as ParametersAndTheirText expects.
            db.Clear();
            db.A(2).B(null);
            db.go("insert into g1 (Id, Name) values (@A, @B)");
            db.Clear();
            // += with an object binds parameters from its members: Row's field Id and its property
            // Name.
            db += new Row();
            db.go("insert into g1 (Id, Name) values (@Id, @Name)");
            db.Clear();

            // Two columns are selected, and the string conversion gives the first value of the
            // first row, which is Name.
            string name = db.go("select Name, Id from g1 where Id = 1");
            Assert.Equal("one", name);
            Assert.Equal(3L, (long)db.go("select count(*) from g1"));
            // The first value is the Id of the first row by order, which is 1. The same call also
            // fills Table with all three rows.
            Assert.Equal(1, (int)db.go("select * from g1 order by Id"));
            // Table is keyed on its first column, so t[1] finds the row whose Id is 1 and not the
            // row at position 1.
            var t = db.Table;
            Assert.Equal(3, t.Count);
            Assert.Equal(new object[] { 1, "one", 1.5m, new DateTime(2026, 1, 2, 3, 4, 5), 2.5, true, 1L << 40 }, t[1].values);
            Assert.Null(t[2]["Name"]);
            Assert.Equal("three", t[3]["Name"]);
            // fieldsDbTypes follows the column order, so index 2 is Px, which was declared as
            // decimal.
            Assert.Equal("decimal", db.fieldsDbTypes[2]);

            db.go("select Id from g1 where Id >= 2 order by Id");
            // Rows walks the result of the previous go. Ids 2 and 3 match the filter.
            Assert.Equal(new object[] { 2, 3 }, Rows(db).Select(r => r["Id"]));
            // When no row matches, go gives null and the enumerator yields nothing.
            Assert.Null(db.go("select Id from g1 where Id = 9"));
            Assert.Empty(Rows(db));
            Assert.True(db.exists("select Id from g1 where Id = 2"));
            Assert.False(db.exists("select Id from g1 where Id = 9"));
            db.Close();
        }
    }

    /// <summary>
    /// Steps GetEnumerator by hand and copies each Current into a list the assertions can use.
    /// </summary>
    static List<Record> Rows(DB db)
    {
        var list = new List<Record>();
        var e = db.GetEnumerator();
        while (e.MoveNext()) list.Add(e.Current);
        return list;
    }

    [Fact]
    public void ParametersAndTheirText()
    {
        var db = new DB(sql.ConnectionString);
        {
            db.go("create table p1 (Id int, Doc nvarchar(max))");
            // The XElement value is later shown as its XML text in the rendered SQL.
            db.ID(1).Parm("Doc", new XElement("a", new XAttribute("b", 1)));
            // The dictionary keys at the next checks keep the spelling ID, and a lookup by "id"
            // finds 2. The indexer therefore matches names without regard to case and overwrites
            // the existing entry.
            db["Id"] = 2;
            // ToString renders the SQL with each value inlined as a quoted literal, so even the
            // int 2 appears as '2'.
            Assert.Equal("insert into p1 values ('2', '<a b=\"1\" />')", db.Sql("insert into p1 values (@ID, @Doc)").ToString());
            Assert.Equal(new[] { "ID", "Doc" }, DB.SqlParametersToDict(db).Keys);
            Assert.Equal(2, DB.SqlParametersToDict(db)["id"]);
            // With no argument, go runs the SQL given to Sql just before.
            db.go();
            Assert.Equal(2, (int)db["@ID"]);
            db.Clear();
            Assert.Equal("<a b=\"1\" />", (string)db.go("select Doc from p1"));
            // 20000 characters is more than the 4000 a sized nvarchar parameter can carry, so the
            // text only comes back whole if it is sent at max length.
            var longText = new string('z', 20000);
            db.Val(longText).go("update p1 set Doc = @Val");
            db.Clear();
            Assert.Equal(longText, (string)db.go("select Doc from p1"));

            db.Name("x");
            // When the SQL names no parameter, the bound ones are appended in braces, as
            // {@Name=x}.
            Assert.Equal("select 1 {@Name=x}", db.Sql("select 1").ToString());
            Assert.Contains("SQL w/o paramaters must run empty", Assert.Throws<Exception>(() => db.go()).Message);
            // Text that is not SQL gets the bare message, without the "Sql failed: " prefix seen
            // in XmlColumnsAndFailures.
            Assert.Equal("badly formed sql", Assert.Throws<Exception>(() => db.go("x")).Message);
            db.Clear();
            // += with a string runs it as a statement and returns the same DB, and the select that
            // follows sees Id 5.
            DB same = db += "update p1 set Id = 5";
            Assert.Same(db, same);
            Assert.Equal(5, (int)db.go("select Id from p1"));
            db.Close();
        }
    }

    [Fact]
    public void UpdateCountsAndTransactions()
    {
        using (var db = new DB(sql.ConnectionString))
        {
            db.go("create table u1 (Id int)");
            db.go("insert into u1 values (1), (2), (3)");
            // Ids 2 and 3 are greater than 1, so the update result is 2 rows.
            Assert.Equal(2, (int)db.A(1).go("update u1 set Id = Id + 10 where Id > @A"));
            Assert.Equal(2, db.RecsAffected);
            db.Clear();
            db.go("select Id from u1");
            // A select leaves RecsAffected at -1.
            Assert.Equal(-1, db.RecsAffected);
            db.Clear();

            db.BeginTran();
            Assert.Equal("transaction recursion", Assert.Throws<Exception>(() => db.BeginTran()).Message);
            db.go("insert into u1 values (100)");
            // Reads inside the open transaction already see the uncommitted 100. The first Id by
            // order is still 1.
            Assert.Equal(1, (int)db.go("select Id from u1 order by Id"));
            db.Commit();
            // Commit leaves Table as it was filled inside the transaction, holding four rows: 1,
            // 12, 13 and 100.
            Assert.Equal(4, db.Table.Count);
            db.BeginTran();
            db.go("insert into u1 values (200)");
            db.Rollback();
            Assert.True(db.exists("select Id from u1 where Id = 100"));
            Assert.False(db.exists("select Id from u1 where Id = 200"));
        }
    }

    [Fact]
    public void XmlColumnsAndFailures()
    {
        using (var db = new DB(sql.ConnectionString))
        {
            db.go("create table x1 (Doc xml)");
            db.go("insert into x1 values ('<a><b>1</b></a>')");
            // With true as the second argument, the xml column value converts to an XElement.
            // Without it, the value stays a string.
            XElement x = db.go("select Doc from x1", true);
            Assert.Equal("1", x.Element("b").Value);
            Assert.Equal("xml", db.fieldsDbTypes[0]);
            Assert.IsType<string>(db.go("select Doc from x1").Val);

            var ex = Assert.Throws<Exception>(() => db.go("select * from nowhere"));
            Assert.StartsWith("Sql failed: ", ex.Message);
            Assert.Contains("no such table: nowhere", ex.Message);
            // A failed statement sets RecsAffected to -2, and the DB still answers the next query.
            Assert.Equal(-2, db.RecsAffected);
            Assert.Equal(1, (int)db.go("select 1"));
        }
    }

    [Fact]
    public void SendAndTheContextConnection()
    {
        var old = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        // A DB built on "nodb" is enough here, so constructing it and calling send need no
        // connection. Console output is swapped out and restored in finally.
        try { new DB("nodb").send("{0} rows", 3); }
        finally { Console.SetOut(old); }
        Assert.Equal("3 rows", w.ToString().Trim());
        // The parameterless constructor throws when it runs outside SQL CLR.
        Assert.Equal("can't use context connection outside sql clr", Assert.Throws<Exception>(() => new DB()).Message);
    }
}
