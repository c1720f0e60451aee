/*
 * Tests Table keys and indexes, Record and ERecord field access, and the To and DBobject
 * conversions, with no database involved. F builds a name-to-position map and Rec fills a new
 * record in column order. The assembly attribute turns off parallel test runs for the whole
 * assembly, which keeps the static ERecord.DBFields and the shared database free of races.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Lanralin;
using Lanralin.SqlDB;
using Xunit;
using Record = Lanralin.SqlDB.Record;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TableTests
{
    /// <summary>
    /// Maps each name to its position, so F("Id", "Name") gives Id → 0 and Name → 1. A repeated
    /// name makes ToDictionary throw.
    /// </summary>
    internal static Dictionary<string, int> F(params string[] names)
    {
        return names.Select((n, i) => new { n, i }).ToDictionary(x => x.n, x => x.i);
    }
    /// <summary>
    /// Copies the values in column order and leaves the rest null. More values than columns throws.
    /// </summary>
    static Record Rec(Table t, params object[] vals)
    {
        var r = t.NewRecord();
        vals.CopyTo(r.values, 0);
        return r;
    }

    [Fact]
    public void PrimaryKeyOnFirstColumnIsLostOnNullOrRepeatedKey()
    {
        var t = new Table(F("Id", "Name"));
        t.Add(Rec(t, 1, "x"));
        t.Add(Rec(t, 2, "y"));
        Assert.Equal("y", t[2]["Name"]);
        // An empty index name selects the primary key, which is the first column.
        Assert.Equal("x", t["", 1]["Name"]);
        Assert.Throws<ArgumentException>(() => t[3]);
        // A repeated key is still added, so Count becomes 3, but the key is lost and Has(1) turns
        // false.
        t.Add(Rec(t, 1, "z"));
        Assert.False(t.Has(1));
        Assert.Equal(3, t.Count);

        var n = new Table(F("Id", "Name"));
        // A null key in the first column likewise switches the key off.
        n.Add(Rec(n, null, "x"));
        n.Add(Rec(n, 1, "y"));
        Assert.False(n.Has(1));
    }

    [Fact]
    public void NamedIndexesLookUpAndRefuseRepeatsInUniqueOnes()
    {
        var t = new Table(F("Id", "Code", "Asset"));
        var first = t.NewRecord();
        Assert.Equal(new object[3], first.values);
        t.Add(Rec(t, 1, "b", 10));
        // An index added after rows exist also covers those rows.
        t.AddIndex("Code_Asset", "Code", "Asset");
        t.AddNUIndex("Asset", "Asset");
        t.Add(Rec(t, 2, "r", 10));
        t.Add(Rec(t, 3, "b", null));
        // The text "10" finds the int 10.
        Assert.Equal(2, t["Code_Asset", "r", "10"]["Id"]);
        Assert.Null(t["Code_Asset", "x", "10"]);
        Assert.Equal(new object[] { 1, 2 }, t.MultiKey("Asset", 10).Select(r => r["Id"]));
        // No match gives null rather than an empty sequence.
        Assert.Null(t.MultiKey("Asset", 11));
        // The unique index refuses a second ("b", 10) and throws.
        Assert.Throws<E>(() => t.Add(Rec(t, 4, "b", 10)));
        Assert.Equal("field key not found to build index: Nope", Assert.Throws<E>(() => t.AddNUIndex("x", "Nope")).Message);
        Assert.Throws<ArgumentException>(() => t["Nope", "b"]);
    }

    [Fact]
    public void CloneSchemaCarriesKeyAndIndexes()
    {
        // CloneSchema keeps the primary key on Id, so the long 4L finds the record.
        var t = pelvovel.torendb.NewEntryTable().CloneSchema();
        var e = t.NewRecord();
        e["Id"] = 4L;
        t.Add(e);
        Assert.Same(e, t[4L]);

        // The clone keeps both the unique LedgerCode_AssetId index and the AssetId index.
        var b = pelvovel.torendb.NewBalanceTable().CloneSchema();
        var r = b.NewRecord();
        r["LedgerCode"] = "b"; r["AssetId"] = 5;
        b.Add(r);
        Assert.Same(r, b["LedgerCode_AssetId", "b", 5]);
        Assert.Same(r, b.MultiKey("AssetId", 5).Single());
    }

    [Fact]
    public void NullSentinelsOfRecordAndERecord()
    {
        var r = new Record(F("qty", "s", "x"), new object[3]);
        // The second argument is a null sentinel: reading null gives it, and writing it stores
        // null.
        Assert.Equal(-1, r["qty", -1]);
        r["qty", -1] = 5;
        Assert.Equal(5, r["qty", 0]);
        r["qty", -1] = -1;
        Assert.Null(r["qty"]);
        r["s", "none"] = "none";
        Assert.Null(r["s"]);
        Assert.Equal("none", r["s", "none"]);
        // ERecord reads the same values. Its default 2.5m is returned because qty is null.
        var e = new ERecord(r);
        Assert.Equal(2.5m, e["qty", 2.5m]);
        e["qty", 0] = 7;
        Assert.Equal(7, e["qty", 0]);
        e["qty", 0] = 0;
        Assert.Null(e["qty"]);
        // An unknown field such as "when" gives the default rather than throwing.
        Assert.Equal(new DateTime(2000, 1, 1), e["when", new DateTime(2000, 1, 1)]);
    }

    [Fact]
    public void ERecordSubFieldsAndDBFields()
    {
        var e = new ERecord();
        // Dotted names set sub fields under "f", and getField returns their text. Names ignore
        // case, so "f.A" overwrites "f.a".
        e.SetField("f.a", 1);
        e.SetField("f.b", 2);
        Assert.Equal("1", e.getField("f.a"));
        Assert.Equal("2", e.getField("F.B"));
        Assert.Null(e.getField("f.c"));
        e.SetField("f.a", 3);
        e.SetField("f.A", 4);
        Assert.Equal("4", e.getField("f.a"));
        Assert.Equal("2", e.getField("f.b"));
        try
        {
            // DBFields is static, so it is reset in finally. With it set, only listed top-level
            // names are read or written.
            ERecord.DBFields = new HashSet<string> { "f" };
            Assert.Equal("4", e.getField("f.a"));
            Assert.Null(e.getField("g"));
            Assert.Null(e.getField("g.a"));
            Assert.Equal("unknown action field 'g'", Assert.Throws<E>(() => e.SetField("g.a", 1)).Message);
        }
        finally { ERecord.DBFields = null; }
    }

    [Fact]
    public void UnboxAndDBobjectConversions()
    {
        // Null with no default converts to int.MinValue.
        Assert.Equal(int.MinValue, ((object)null).To<int>());
        Assert.Equal(5, ((object)null).To<int>(5));
        Assert.Equal(7, "7".To<int>());
        Assert.Equal(3L, 3.To<long>());
        Assert.True(1.To<bool>());
        Assert.Equal("x", ((object)null).To<string>("x"));
        // Null with the int default 5 throws InvalidCastException when asked for a long.
        Assert.Throws<InvalidCastException>(() => ((object)null).To<long>(5));
        Assert.Equal("bad cast", Assert.Throws<Exception>(() => 1.To<float>()).Message);

        int i = new DBobject("12");
        // An int does not convert to decimal?, and the result is null. Only a decimal value gives
        // one.
        decimal? notDecimal = new DBobject(1);
        decimal? dec = new DBobject(1.5m);
        string s = new DBobject(null);
        // A string converts to an XElement by parsing it as XML.
        XElement x = new DBobject("<a b='1'/>");
        Assert.Equal(12, i);
        Assert.Null(notDecimal);
        Assert.Equal(1.5m, dec);
        Assert.Null(s);
        Assert.Equal("1", (string)x.Attribute("b"));
    }
}
