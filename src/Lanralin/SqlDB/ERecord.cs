/*
 * Holds one record as a map from field name to value, built empty, from a Record, from another map
 * or from another ERecord. Typed indexers pair each read and write with a value n, and getField
 * and SetField add a shared DBFields name filter and dotted field.sub names that address a tagged
 * <sub>value</sub> piece inside one field's string form.
 */
using System;
using System.Collections.Generic;
using Lanralin.Collections;

namespace Lanralin.SqlDB
{
    public class ERecord
    {
        public DSi<object> values;
        /// <summary>
        /// Shared by every ERecord; when null, getField and SetField accept any name, otherwise
        /// names outside the set make getField return null and SetField throw.
        /// </summary>
        public static HashSet<string> DBFields; // These fields are stored and retrieved from DB

        public ERecord()
        {
            values = new DSi<object>();
        }

        public ERecord(Record r)
            : this()
        {
            // Each entry of r.fields pairs a field name with the key under which its value sits in
            // r.values.
            foreach (var p in r.fields)
                values[p.Key] = r.values[p.Value];
        }

        public ERecord(DSi<object> objdict)
        {
            values = new DSi<object>(objdict);
        }

        public ERecord(ERecord src)
        {
            values = new DSi<object>(src.values);
        }

        public bool Has(string field)
        {
            return values.ContainsKey(field);
        }

        public object this[string field]
        {
            get
            {
                object val;
                // A missing name reads as null, the same as a name stored with null.
                if (!values.TryGetValue(field, out val))
                    return null;
                return val;
            }
            set
            {
                values[field] = value;
            }
        }

        public int this[string field, int n]
        {
            get
            {
                return this[field].asInt(n);
            }
            set
            {
                // Writing the value n clears the field instead: with n = 0, this["qty", 0] = 0
                // stores null while this["qty", 0] = 5 stores 5.
                this[field] = (value == n) ? null : (object)value;
            }
        }

        public decimal this[string field, decimal n]
        {
            get
            {
                return this[field].asDec(n);
            }
            set
            {
                this[field] = (value == n) ? null : (object)value;
            }
        }

        public double this[string field, double n]
        {
            get
            {
                return this[field].asDbl(n);
            }
            set
            {
                this[field] = (value == n) ? null : (object)value;
            }
        }

        public string this[string field, string n]
        {
            get
            {
                return this[field].asStr(n);
            }
            set
            {
                this[field] = (value == n) ? null : value;
            }
        }

        public DateTime this[string field, DateTime n]
        {
            get
            {
                return this[field].asDT(n);
            }
            set
            {
                this[field] = (value == n) ? null : (object)value;
            }
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var p in values)
                sb.AppendFormat("{0}={1}, ", p.Key, p.Value);
            // Every entry appends a trailing ", ", so the last two characters are cut; a record
            // holding a=1 and b=2 prints "a=1, b=2" and an empty record prints "".
            if (sb.Length < 2)
                return sb.ToString();
            return sb.ToString(0, sb.Length - 2);
        }

        public virtual object getField(string fld)
        {
            // Only the part before the dot is checked against DBFields, and a sub-field that is
            // not found reads as null.
            if (fld == (rx)@"^(.+)\.(.+)$")
            {
                fld = rx.D1;
                var subFld = rx.D2;

                if (DBFields != null && !DBFields.Contains(fld))
                    return null;

                var v = this[fld];
                // The sub-field value is read back from the text between <s> and </s> of the
                // field's string form.
                if (v != null && v.ToString() == (rx)(rx_i)$@"<{subFld}>(.+)<\/{subFld}>")
                    return rx.D1;

                return null;
            }

            // Unlike SetField, an unknown name here gives null rather than an exception.
            if (DBFields != null && !DBFields.Contains(fld))
                return null;

            return this[fld];
        }

        public void SetField(string fld, object val)
        {
            // An empty subFld marks a plain name, whose value is then stored as given.
            var subFld = "";
            if (fld == (rx)@"^(.+)\.(.+)$")
            {
                fld = rx.D1;
                subFld = rx.D2;
            }

            if (DBFields != null && !DBFields.Contains(fld))
                throw (E)$"unknown action field '{fld}'";

            if (subFld != "")
            {
                // A write replaces the sub-field's <s>value</s> pair, or appends one; the field's
                // other sub-fields stay.
                val = string.Format("<{0}>{1}</{0}>", subFld, val);

                // With a stored value <a>1</a>, writing f.b = 2 gives <a>1</a><b>2</b>, and then
                // writing f.a = 3 gives <a>3</a><b>2</b>; after a sub-field write the field always
                // holds a string.
                if (this[fld] != null)
                    val = this[fld].ToString() == (rx)(rx_i)$@"(?s)^(.*?)<{subFld}>.*?<\/{subFld}>(.*)$" ? rx.D1 + val + rx.D2 : this[fld].ToString() + val;
            }
            this[fld] = val;
        }
    }
}
