/*
 * A string-keyed collection of objects in which adding an existing key replaces its value. It also
 * has an implicit conversion that copies every column of a DataRow into a new collection, keyed by
 * column name.
 */
namespace SYNORA.Common
{
    using System.Collections.Specialized;
    using System.Data;
    using System.Linq;

    public class NamedObjectCollection : NameObjectCollectionBase
    {
        public void Add(string key, object value)
        {
            if (!this.KeyExists(key))
            {
                this.BaseAdd(key, value);
            }
            else
            {
                this.BaseSet(key, value);
            }
        }

        public bool KeyExists(string key)
        {
            // Each call scans a fresh array of all keys with an exact, case-sensitive comparison,
            // so Add takes time linear in the count.
            return this.BaseGetAllKeys().Contains(key);
        }

        public bool ValueExists(string value)
        {
            // Only stored values equal to the given string match, and the scan is linear.
            return this.BaseGetAllValues().Contains(value);
        }

        public void Clear()
        {
            this.BaseClear();
        }

        public void AddRange(NamedObjectCollection range)
        {
            for (var i = 0; i < range.Count; i++)
            {
                // This goes through Add, so any key already present takes the value from range.
                this.Add(range.BaseGetKey(i), range.BaseGet(i));
            }
        }

        public void Remove(string key)
        {
            this.BaseRemove(key);
        }

        public object this[string key]
        {
            get
            {
                return this.BaseGet(key);
            }
        }

        /// <summary>
        /// Column names are unique within a table, so every column gives exactly one entry holding
        /// that row's value.
        /// </summary>
        public static implicit operator NamedObjectCollection(DataRow row)
        {
            var noc = new NamedObjectCollection();
            foreach (var col in row.Table.Columns)
            {
                noc.Add(col.ToString(), row[col.ToString()]);
            }

            return noc;
        }
    }
}
