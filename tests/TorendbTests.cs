/*
 * Checks the torendb helpers for entry and balance tables. Records go into a tableresponse and
 * come back through Parse into a fresh table. Field order and keys are checked on both table
 * kinds.
 */
using System.Collections.Generic;
using System.Linq;
using pelvovel;
using Xunit;

public class TorendbTests
{
    [Fact]
    public void TableResponsesApplyAndMerge()
    {
        var t = torendb.NewEntryTable();
        var r = torendb.NewEntryRecord();
        r["Id"] = 1L; r["Amount"] = 3m;
        t.Add(r);
        var resp = new tableresponse();
        torendb.TableResponseApply(resp, t);
        // The response holds one value per entry-table column, 32 in all.
        Assert.Equal(32, resp.records[0].Count);
        Assert.Equal(3m, resp.records[0]["Amount"]);

        var back = tableresponse.Parse(resp);
        back.records[0]["Bogus"] = 1;
        var copy = torendb.NewEntryTable();
        // Merge keys the record on the long Id and drops Bogus, which is not a column.
        torendb.TableResponseMerge(back, copy);
        Assert.Equal(1L, copy[1L]["Id"]);
        Assert.False(copy[1L].fields.ContainsKey("Bogus"));

        var none = new tableresponse();
        // A null table sets the response to UnexpectedResult.
        torendb.TableResponseApply(none, null);
        Assert.Equal(ErrorCode.UnexpectedResult, none.errorcode);
    }

    [Fact]
    public void EntryAndBalanceTables()
    {
        var fields = torendb.GetTableFields(torendb.NewEntryTable());
        Assert.Equal(new[] { "Id", "EntryKindZ", "OperationZ" }, fields.Take(3));
        Assert.Equal("LastActionInfo", fields.Last());
        var b = torendb.NewBalanceTable();
        var r = torendb.NewBalanceRecord();
        r["LedgerSeqId"] = 1; r["LedgerCode"] = "b"; r["AssetId"] = 5;
        b.Add(r);
        Assert.Same(r, b["LedgerCode_AssetId", "b", 5]);
        Assert.Same(r, b.MultiKey("AssetId", 5).Single());
        // The balance table's primary key is LedgerSeqId, so b[1] finds the record.
        Assert.Same(r, b[1]);
    }
}
