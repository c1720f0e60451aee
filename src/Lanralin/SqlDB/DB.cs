/*
 * Wraps one open SqlConnection and one reusable SqlCommand so callers can set SQL text, bind
 * parameters and run a query in fluent or operator style. go runs the command and returns the
 * first column of the first row as a DBobject, or the affected-row count for statements with no
 * result columns, and leaves the reader open. ReadRec then pulls further rows into a Table on
 * demand through Table, GetEnumerator or ForceReadAllRecs. Parm, the parameter getter and Commit
 * drain any open reader first. Parameters stay on the command across go calls until Clear removes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SqlServer.Server;

namespace Lanralin.SqlDB
{

	public class DB : IDisposable
	{
		/// <summary>
		/// Formats with string.Format, then writes to the SQL CLR pipe when running inside SQL
		/// Server and to standard output otherwise.
		/// </summary>
		public void send(string f, params object[] args)
		{
			string s=string.Format(f, args);
			if (SqlContext.IsAvailable)
				SqlContext.Pipe.Send(s);
			else
				Console.WriteLine(s);
		}

		private SqlConnection conn;
		private SqlCommand cmd;
		private SqlDataReader reader;
		private SqlTransaction transaction;
		private int recsAffected;
		private Dictionary<string, int> fields;
		/// <summary>
		/// Server type name of each column of the current result, indexed like fields; ReadRec
		/// compares these against "xml".
		/// </summary>
		public string[] fieldsDbTypes;
		private bool supportXmlTypes;
		/// <summary>
		/// Buffered rows of the current result. Clear and each go set it to null, and ReadRec
		/// creates it on first use.
		/// </summary>
		private Table records;

		//   The following is a threadsafe-ish workaround to return the last DB id name 
		// used as an object: eg.   DB["@id"] += "update something set id=1";
		//   d += "select Count(*)", would work providing a seperate thread is used each time.
		//   but if a different database session is used each time the code would not work.
		[ThreadStatic] internal static DB lastDBused_THREADSAFE_PLUSEQ_UGLY_WORKING_HACK;

		/// <summary>
		/// "nodb" returns with conn and cmd both null, so any member that touches the command fails
		/// on such an instance. A null string means the context connection, which is allowed only
		/// inside SQL CLR. The connection is opened here rather than per query.
		/// </summary>
		public DB(string connStr=null)
		{
			if (connStr=="nodb") return;
			if (connStr == null)
			{
				if (SqlContext.IsAvailable) connStr = "context connection=true";
				else throw new Exception("can't use context connection outside sql clr");
			}
			conn = new SqlConnection(connStr);
			conn.Open();
			cmd = new SqlCommand();
			cmd.Connection = conn;
		}
		private void CloseReader()
		{
			if (reader != null && !reader.IsClosed) reader.Close();
			reader = null;
		}
		public void Dispose()
		{
			Close();
		}
		/// <summary>
		/// Needed before running SQL without @ placeholders after a parameterized query, because go
		/// rejects a command that has parameters but no placeholders.
		/// </summary>
		public void Clear()
		{
			CloseReader();
			cmd.Parameters.Clear();
			records = null;
			fields = null;
		}
		public void Close()
		{
			// A second Close, or Dispose after Close, returns here because conn is already null.
			if (conn == null) return;
			Clear();
			cmd = null;
			conn.Close();
			conn = null;
		}
		public void BeginTran()
		{
			// Only one transaction at a time, so a nested BeginTran throws instead of starting a
			// second one.
			if (transaction != null) throw new Exception("transaction recursion");
			transaction = conn.BeginTransaction(IsolationLevel.Serializable);
			// Commands on a connection with a local transaction must be enlisted in it, or they
			// fail.
			cmd.Transaction = transaction;
		}
		public void Commit()
		{
			// A connection with an active reader cannot commit, so the rest of the result set is
			// buffered first.
			if (reader != null) ForceReadAllRecs();
			transaction.Commit();
			cmd.Transaction = transaction = null;
		}
		public void Rollback()
		{
			// Unlike Commit, this discards unread rows and all parameters before rolling back.
			Clear();
			transaction.Rollback();
			cmd.Transaction = transaction = null;
		}

		public DB Sql(string sql)
		{
			// Text that is null or has no space, such as a bare procedure name, is rejected. The
			// text is only stored and runs at the next go.
			if (sql==null || sql.IndexOf(' ')<0) throw new Exception("badly formed sql");
			cmd.CommandText = sql;
			return this;
		}

		public override string ToString()
		{
			string s = cmd.CommandText;
			if (s == null) s = "null";
			for (int ii = 0; ii < cmd.Parameters.Count; ii++)
			{
				String name = cmd.Parameters[ii].ParameterName;
				Object val = cmd.Parameters[ii].Value;
				string vv = (val == null) ? "NULL" : val.ToString();
				string si = s.Replace(name, "'" + vv + "'");
				if (si != s) s = si;
				else
					s = s + " {" + name + "=" + vv + "}";
			}
			return s;
		}
		public SqlParameterCollection Params { get { 
			return ((cmd == null) ? null : cmd.Parameters); }}

		/// <summary>
		/// Adds the @ prefix when missing and unwraps a DBobject. An existing parameter keeps its
		/// type and gets the new value. A new null value is sent as DBNull, and an XElement is sent
		/// as its NVarChar text.
		/// </summary>
		public DB Parm(string name, object val)
		{
			if (reader != null) ForceReadAllRecs();
			if (!name.StartsWith("@")) name = "@" + name;
			if (val is DBobject) val = ((DBobject)val).Val;

			if (cmd.Parameters.Contains(name))
				cmd.Parameters[name].Value = val;
			else
			{
				SqlParameter p=cmd.Parameters.AddWithValue(name, ((val == null) ? (Object)DBNull.Value : val));
				if (val != null && val is XElement) { p.SqlDbType = SqlDbType.NVarChar; p.Value = val.ToString(); }
			}
			return this;
		}

		public DBobject this[string parm]
		{
			get
			{
				// Output and return values are filled in only after the reader closes, so the
				// reader is drained before the value is read. A name that was never bound makes
				// the collection throw.
				if (!parm.StartsWith("@")) parm = "@" + parm;
				if (reader != null) ForceReadAllRecs();
				return new DBobject(cmd.Parameters[parm].Value);
			}
			set
			{
				Parm(parm, ((value != null) ? value.Val : null));
			}
		}
		/// <summary>
		/// A string operand only sets the command text. Any other class instance has each instance
		/// field, public or not, bound as a parameter named after the field. A struct throws.
		/// </summary>
		public static DB operator +(DB q, object o)
		{
			if (o == null) return q;
			if (o is string)
			{
				q.Sql(o as string);
				return q;
			}

			Type t = o.GetType();
			if (!t.IsClass) throw new Exception("add operator support class fields only");

			var props = t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			foreach (var p in props)
			{
				string pn = p.Name;
				// Compiler-generated backing fields are named like "<Id>k__BackingField", and
				// anonymous type fields like "<A>i__Field", so these are bound as @Id and @A.
				if (pn.StartsWith("<")) pn = pn.Substring(1, pn.IndexOf('>') - 1);
				q.Parm("@" + pn, p.GetValue(o));
			}
			return q;
		}
		/// <summary>
		/// When the operand is typed as string at compile time, this overload wins over the object
		/// one, so db + "select ..." runs the query at once. Storing q lets the DBobject-to-DB
		/// conversion turn the result back into this DB, which is what makes db += "sql" compile.
		/// </summary>
		public static DBobject operator +(DB q, string sql)
		{
			lastDBused_THREADSAFE_PLUSEQ_UGLY_WORKING_HACK = q;
			return q.go(sql);
		}
		public int RecsAffected { get { return recsAffected; } }
		public Dictionary<string, int> Fields { get { return fields; } }

		/// <summary>
		/// Matches single-quoted SQL literals so that an @ inside a string literal is ignored by
		/// the placeholder check in go.
		/// </summary>
		static Regex sqlQuotes = new Regex(@"'([^']*|'')+'");
		// go assumes one recordset is returned except in update or empty sql case
		public DBobject go(string sql=null, bool _supportXmlType=false)
		{
			// The XML parsing mode stays in force for every row ReadRec reads until the next go.
			supportXmlTypes = _supportXmlType;
			if (sql != null) Sql(sql);
			CloseReader();
			records = null;
			fields = null;

			string sqltmp=cmd.CommandText;
			// With literals removed, "select 'a@b'" still has no placeholder and is rejected if
			// any parameter is bound.
			sqltmp = sqlQuotes.Replace(sqltmp, "");
			if (sqltmp.IndexOf('@') < 0 && cmd.Parameters.Count > 0)
				throw new Exception("SQL w/o paramaters must run empty. use Clear()");

			try
			{
				reader = cmd.ExecuteReader(CommandBehavior.SingleResult);
			}
			catch (SqlException ex)
			{
				// -2 marks a failed execution in RecsAffected.
				recsAffected = -2;
				reader = null;
				throw new Exception("Sql failed: "+ex.Message+"\nCommand:\n"+cmd.CommandText+"\nBecause: ", ex);
			}
			recsAffected = reader.RecordsAffected;
			// SELECT statements report -1 rows affected, so only statements that return no columns
			// take this branch. The count converts implicitly to a DBobject.
			if (recsAffected >= 0 && reader.FieldCount== 0)
			{
				CloseReader();
				return recsAffected;
			}
			int n=reader.FieldCount;
			// Column names are matched case-insensitively, and a repeated column name makes Add
			// throw.
			fields = new Dictionary<string, int>(103, StringComparer.InvariantCultureIgnoreCase);
			fieldsDbTypes = new string[n];
			for (int ii = 0; ii < n; ii++)
			{
				fields.Add(reader.GetName(ii), ii);
				fieldsDbTypes[ii] = reader.GetDataTypeName(ii);
			}

			// No rows: fields is kept but records stays null, so the result is null and exists
			// reports false.
			if (!reader.HasRows)
			{
				reader.Read(); reader.Close();
				reader = null;
				return null;
			}
			// The first row is buffered in records and the reader stays open for the rest.
			Record r = ReadRec();
			if (r == null) throw new Exception("internal: HasRows but no 1st rec");
			return new DBobject(r[0]);
		}

		/// <summary>
		/// True only when go read at least one row, because only ReadRec creates records. Any
		/// remaining rows are discarded, not buffered.
		/// </summary>
		public bool exists(string sql = null)
		{
			go(sql);
			CloseReader();
			return (records != null);
		}

		public int run(string proc)
		{
			// Binds @returnvalue as InputOutput so the exec assignment can write the procedure's
			// return code into it, e.g. run("dbo.p @A") sends "exec @returnvalue=dbo.p @A". The
			// getter drains the reader before reading the value back.
			Parm("@returnvalue", 0);
			cmd.Parameters["@returnvalue"].Direction = ParameterDirection.InputOutput;
			go("exec @returnvalue=" + proc);
			return (int)this["@returnvalue"];
		}

		//
		//      Results as a SqlDB Table
		//        enumerator: each row
		//             accessor R[n] row indexer
		//             [key] primary key indexer
		//
		private void ForceReadAllRecs()
		{
			while (ReadRec() != null) /* eat resault set*/;
		}
		/// <summary>
		/// With no primary key given, Table keys the rows on the column at ordinal 0 until a null
		/// or repeated value appears. Returns null and closes the reader once rows run out. DBNull
		/// values become null, and xml columns become XElement when go asked for that.
		/// </summary>
		private Record ReadRec()
		{
			if (records == null)
			{
				records = new Table(fields, "");
				records.FieldsDBTypes = fieldsDbTypes;
			}
			if (reader == null) return null;
			if (!reader.Read())
			{
				reader.Close();
				reader = null;
				return null;
			}
			object[] recs = new object[reader.FieldCount];
			reader.GetValues(recs);
			for (int ii = 0; ii < recs.Length; ii++)
			{
				if (recs[ii] == DBNull.Value) recs[ii] = null;
				else
				if (supportXmlTypes && fieldsDbTypes[ii] == "xml")
					recs[ii] = System.Xml.Linq.XElement.Parse(recs[ii].To<string>());
			}
			Record r=new Record(fields, recs);
			records.Add(r, true);
			return r;
		}
		/// <summary>
		/// Drains all remaining rows first. Because ReadRec creates the table if it is absent, a
		/// query with no rows yields an empty Table rather than null.
		/// </summary>
		public Table Table { get { ForceReadAllRecs(); return records; } }

		/// <summary>
		/// Yields the buffered rows, then reads more from the reader as the loop passes the end of
		/// the buffer. Yields nothing when records is null.
		/// </summary>
		public IEnumerator<Record> GetEnumerator()
		{
			if (records != null)
				for (int ii = 0; ; ii++)
				{
					if (ii >= records.Count) { if (ReadRec() == null) break; }
					yield return records.R[ii];
				}
		}

		/// <summary>
		/// Keys drop the leading @ and match case-insensitively. DBNull values become null.
		/// </summary>
		public static Dictionary<string, object> SqlParametersToDict(DB db)
		{
			Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
			for (int ii = 0; ii < db.Params.Count; ii++)
			{
				SqlParameter sp = db.Params[ii];
				Object val = sp.Value;
				if (val is DBobject) val = (val as DBobject).Val;
				if (val is DBNull) val = null;
				p.Add(sp.ParameterName.Substring(1), val);
			}
			return p;
		}

		//          Parm shorthand
		public DB A(object val) { return Parm("@A", val); }
		public DB B(object val) { return Parm("@B", val); }
		public DB C(object val) { return Parm("@C", val); }
		public DB D(object val) { return Parm("@D", val); }
		public DB E(object val) { return Parm("@E", val); }
		public DB F(object val) { return Parm("@F", val); }
		public DB G(object val) { return Parm("@G", val); }
		public DB H(object val) { return Parm("@H", val); }
		public DB I(object val) { return Parm("@I", val); }
		public DB J(object val) { return Parm("@J", val); }
		public DB K(object val) { return Parm("@K", val); }
		public DB L(object val) { return Parm("@L", val); }
		public DB M(object val) { return Parm("@M", val); }
		public DB N(object val) { return Parm("@N", val); }
		public DB O(object val) { return Parm("@O", val); }
		public DB P(object val) { return Parm("@P", val); }
		public DB Q(object val) { return Parm("@Q", val); }
		public DB R(object val) { return Parm("@R", val); }
		public DB S(object val) { return Parm("@S", val); }
		public DB T(object val) { return Parm("@T", val); }
		public DB U(object val) { return Parm("@U", val); }
		public DB V(object val) { return Parm("@V", val); }
		public DB W(object val) { return Parm("@W", val); }
		public DB X(object val) { return Parm("@X", val); }
		public DB Y(object val) { return Parm("@Y", val); }
		public DB Z(object val) { return Parm("@Z", val); }
		public DB ID(object val) { return Parm("@ID", val); }
		public DB Code(object val) { return Parm("@Code", val); }
		public DB Name(object val) { return Parm("@Name", val); }
		public DB Val(object val) { return Parm("@Val", val); }
	}
}
