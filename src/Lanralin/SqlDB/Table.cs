/*
 * Keeps Records in insertion order, with an optional primary key index from key value to list
 * position and any number of named unique and non-unique indexes over string keys built from one
 * or more fields. Add appends under a lock and updates the key index and every registered index.
 * AddIndex and AddNUIndex build an index from the records already present, and later Adds keep it
 * current. CloneSchema copies the structure into a new empty table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;


namespace Lanralin.SqlDB
{
	public class Table : IEnumerable<Record>
	{
		internal List<Record> recs;
		public Dictionary<string, int> fields;
		public Dictionary<string, int> Fields { get { return fields; } }
		public string[] FieldsDBTypes;
		/// <summary>
		/// Held only by Add and ToArray.
		/// </summary>
		private object tableLocker=new object();

		/// <summary>
		/// Null means the table has no primary key.
		/// </summary>
		private string primekeyField = "";
		/// <summary>
		/// Maps key value to position in recs. Keys compare with object equality, so a boxed int 5
		/// and a long 5 are different keys.
		/// </summary>
		private ConcurrentDictionary<object, int> index = new ConcurrentDictionary<object, int>();
		/// <summary>
		/// Field list of each named index, kept so keys can be rebuilt for records added later and
		/// copied by CloneSchema.
		/// </summary>
		private Dictionary<string, List<string>> indexesMeta = new Dictionary<string, List<string>>();
		private Dictionary<string, List<string>> nuindexesMeta = new Dictionary<string, List<string>>();

		private Dictionary<string, ConcurrentDictionary<string, Record>> indexes = new Dictionary<string, ConcurrentDictionary<string, Record>>();
		private Dictionary<string, ConcurrentDictionary<string, List<Record>>> nuindexes = new Dictionary<string, ConcurrentDictionary<string, List<Record>>>();
		/// <summary>
		/// An empty key name picks the column at ordinal 0, e.g. fields {id:0, name:1} give key
		/// "id". Null or empty fields mean no key, and Single throws if no field has ordinal 0.
		/// </summary>
		public Table(Dictionary<string, int> _fields, string _primekeyField = "")
		{
			fields = _fields;
			primekeyField = _primekeyField;
			if (fields == null || fields.Count == 0) primekeyField = null;
			else
				if (primekeyField == "")
					primekeyField = fields.Single(kv => kv.Value == 0).Key;
			recs = new List<Record>{ };
		}
		public void Add(Record r, bool UpdIndexes=true)
		{
			int recidx;
			lock (tableLocker)
			{
				recs.Add(r);
				recidx = recs.Count - 1;
				// The first null or duplicate key drops the primary key for good. From then on the key
				// index is empty and Has returns false. That record still enters the named indexes.
				if (primekeyField != null)
				{
					var key = r[primekeyField];
					if (key == null || index.ContainsKey(key))
					{
						primekeyField = null;
						index = new ConcurrentDictionary<object, int>();
					}
					else
					if (index.TryAdd(key, recidx) == false) throw (E)("failed to ("+key+","+recidx+") to index");
				}
				// A duplicate in a unique index throws here after the record is already appended
				// to recs. Passing false leaves the named indexes untouched.
				if (UpdIndexes) AddRecToAllIndexes(r);
			}
		}
		public Record[] ToArray()
		{
			lock (tableLocker) return recs.ToArray();
		}
		public bool Has(object key)
		{
			if(key == null) return false;
			if(primekeyField == null) return false;
			return index.ContainsKey(key);
		}
		/// <summary>
		/// Empties the records and every index but keeps the index definitions, so later Adds fill
		/// them again.
		/// </summary>
		public void Clear()
		{
			recs.Clear();
			if (index != null) index.Clear();
			foreach(ConcurrentDictionary<string, Record> dic in indexes.Values) dic.Clear();
			foreach(ConcurrentDictionary<string, List<Record>> dic in nuindexes.Values) dic.Clear();
		}
		public int Count { get { return recs.Count; } }
		public System.Collections.Generic.ICollection<Object> Keys { get { return index.Keys; } }

		/// <summary>
		/// For fields ("a","b") holding 1 and "x", the key is "1", a separator character, then "x".
		/// Any null field gives null, and that record is left out of the index.
		/// </summary>
		private string MakeKey(Record r, params string[] flds)
		{
			string[] ss = new string[flds.Length];
			for (int ii=0; ii<flds.Length; ii++)
			{
				if (r[flds[ii]] == null) return null;
				ss[ii] = r[flds[ii]].ToString();
			}
			return string.Join("\uFFFF", ss);
		}
		/// <summary>
		/// Lookup side of the key: string.Join formats each value with ToString and treats null as
		/// empty, so lookup values must format the same as the stored ones.
		/// </summary>
		private string MakeKey(params object[] vals)
		{
			return string.Join("\uFFFF", vals);
		}

		private void AddRecToIndex(ConcurrentDictionary<string, Record> idx, Record r, string name, params string[] keys)
		{
			string key = MakeKey(r, keys);
			if (key == null) return;
			if (idx.TryAdd(key, r) == false)
				throw (E)("failed to create index "+name+" due to non-unique key: " + key);
		}
		/// <summary>
		/// Every field is checked before building. An index with the same name is replaced, and a
		/// duplicate key throws before the new index is stored.
		/// </summary>
		public void AddIndex(string name, params string[] keys)
		{
			foreach (string k in keys)
				if (!fields.ContainsKey(k))
					throw (E)("field key not found to build index: " + k);

			var ff = new ConcurrentDictionary<string, Record>();
			foreach (Record r in recs) AddRecToIndex(ff, r, name, keys);
			indexes[name] = ff;
			indexesMeta[name] = keys.ToList();
		}

		private void AddRecToNUIndex(ConcurrentDictionary<string, List<Record>> idx, Record r, params string[] keys)
		{
			string key = MakeKey(r, keys);
			if (key == null) return;
			// Add holds tableLocker, so no two threads add to one list at once.
			idx.TryAdd(key, new List<Record>());
			// Runs after TryAdd, so a key that already has a list gets the record appended to it.
			idx[key].Add(r);
		}
		public void AddNUIndex(string name, params string[] keys)
		{
			foreach (string k in keys)
				if (!fields.ContainsKey(k))
					throw (E)("field key not found to build index: " + k);

			var ff = new ConcurrentDictionary<string, List<Record>>();
			foreach (Record r in recs) AddRecToNUIndex(ff, r, keys);
			nuindexes[name] = ff;
			nuindexesMeta[name] = keys.ToList();
		}
		private void AddRecToAllIndexes(Record r)
		{
			foreach (KeyValuePair<string, ConcurrentDictionary<string, Record>> kv in indexes)
				AddRecToIndex(kv.Value, r, kv.Key, indexesMeta[kv.Key].ToArray());
			foreach (KeyValuePair<string, ConcurrentDictionary<string, List<Record>>> kv in nuindexes)
				AddRecToNUIndex(kv.Value, r, nuindexesMeta[kv.Key].ToArray());
		}

		// Access to records via order added
		public DirectAccess R { get { return new DirectAccess(this); } }
		/// <summary>
		/// View over the live list; Records returns the list itself, not a copy.
		/// </summary>
		public class DirectAccess
		{
			private Table t;
			public DirectAccess(Table _t) { t = _t; }
			public Record this[int n] { get { return t.recs[n]; } }
			public List<Record> Records { get { return t.recs; } }
		}
		// Access records via primary key
		public Record this[object key]
		{
			// A null key gives null and a missing key throws ArgumentException. Once the key is
			// dropped the index is empty, so every non-null key throws.
			get
			{
				if (index == null) 
					throw new ArgumentException("no index");
				if (key == null)
					return null;
				int recIdx;
				if (index.TryGetValue(key, out recIdx) == false) 
					throw new ArgumentException("key " + key.ToString() + " not found");
				return R[recIdx];
			}
		}
		// Access record via primary key
		public Record this[string key]
		{
			get
			{
				// Casting to object selects the object indexer instead of calling this one again.
				return this[(object)key];
			}
		}
		// Access record via named unique index or primary key
		public Record this[string name, params object[] keys]
		{
			// An empty name or the key field's name uses the primary key, which takes one value
			// and throws when it is missing. Any other name uses a unique index with values joined
			// by MakeKey, e.g. t["byCode", "A", 3], and returns null when nothing matches.
			get
			{
				if (keys.Length == 0) throw (E)"oops";

				if (name == "" || name == primekeyField)
				{
					if (index == null) 
						throw new ArgumentException("no index");
					if (keys.Length != 1) 
						throw new ArgumentException("bad multi-field key");
					if (keys[0] == null)
						return null;
					int recIdx;
					if (index.TryGetValue(keys[0], out recIdx) == false) 
						throw new ArgumentException("key " + keys[0].ToString() + " not found");
					return recs[recIdx];
				}
				else
				{
					ConcurrentDictionary<string, Record> idx;
					if(indexes.TryGetValue(name, out idx) == false)
						throw new ArgumentException("tried to access invalid index: " + name);
					string k = MakeKey(keys);
					Record r;
					if (idx.TryGetValue(k, out r) == false)
						r = null;
					return r;
				}
			}
		}

		// Access Multiple Records via combinded key
		public List<Record> MultiKey(string name, params object[] keys)
		{
			// Returns the live list stored in the index, or null when no record has that key; an
			// unknown index name throws.
			ConcurrentDictionary<string, List<Record>> idx;
			if(nuindexes.TryGetValue(name, out idx) == false)
				throw new Exception("tried to access invalid nuindex: " + name);
			List<Record> rl;
			if(idx.TryGetValue(MakeKey(keys), out rl) == false)
				return null;
			return rl;
		}

		public IEnumerator<Record> GetEnumerator()
		{
			return recs.GetEnumerator();
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return recs.GetEnumerator();
		}

		/// <summary>
		/// Copies fields, key and index definitions but no records; the indexes are built as records
		/// are added.
		/// </summary>
		public Table CloneSchema()
		{
			// Passing primekeyField as-is means a dropped key (null) stays dropped in the copy,
			// while a named key is kept.
			Table t = new Table(fields, primekeyField);
			t.indexesMeta=CloneIndexMeta(indexesMeta);
			t.nuindexesMeta=CloneIndexMeta(nuindexesMeta);
			foreach (string name in t.indexesMeta.Keys) t.indexes[name] = new ConcurrentDictionary<string, Record>();
			foreach (string name in t.nuindexesMeta.Keys) t.nuindexes[name] = new ConcurrentDictionary<string, List<Record>>();
			return t;
		}
		private Dictionary<string, List<string>> CloneIndexMeta(Dictionary<string, List<string>> meta)
		{
            var dic = new Dictionary<string, List<string>>();
            foreach (string s in meta.Keys)
            {
                var l = new List<string>(meta[s].ToArray());
                dic.Add(s, l);
            }
			return dic;
		}

		public Record NewRecord()
		{
			// A blank row sized to the field map, with every value null.
			return new Record(fields, new object[fields.Count]);
		}


	}
}
