// Stand-in for DevExpress XPO (not served by any registry here): persistent objects, the Session
// that loads and commits them through an IDataStore, associations and the mapping attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo {
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
    public class NonPersistentAttribute : Attribute { }
    public class PersistentAttribute : Attribute { }
    public class AggregatedAttribute : Attribute { }
    /// <summary>
    /// The size argument is dropped, so no column length is set, whereas XPO uses it as the
    /// column's size in the database schema.
    /// </summary>
    public class SizeAttribute : Attribute { public SizeAttribute(int size) { } }
    public class AssociationAttribute : Attribute {
        public string Name { get; }
        public AssociationAttribute(string name) { Name = name; }
    }
    /// <summary>
    /// The flag is ignored here, so a delayed value that was only loaded is written back on every
    /// update of its object, since Session.Statement includes each delayed member found in Delayed.
    /// </summary>
    public class DelayedAttribute : Attribute { public DelayedAttribute(bool updateModifiedOnly) { } }
    public class ValueConverterAttribute : Attribute {
        public Type ConverterType { get; }
        public ValueConverterAttribute(Type converterType) { ConverterType = converterType; }
    }
    public class MemberDesignTimeVisibilityAttribute : Attribute { public MemberDesignTimeVisibilityAttribute(bool visible) { } }
    /// <summary>
    /// The flag is ignored: Session.Delete always removes the row, whereas XPO with deferred
    /// deletion keeps the row and marks it through a GCRecord column.
    /// </summary>
    public class DeferredDeletionAttribute : Attribute { public DeferredDeletionAttribute(bool enabled) { } }
    public enum MapInheritanceType { OwnTable, ParentTable }
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class MapInheritanceAttribute : Attribute {
        public MapInheritanceType MapType { get; }
        public MapInheritanceAttribute(MapInheritanceType mapType) { MapType = mapType; }
    }

    [NonPersistent]
    public abstract class PersistentBase {
        internal readonly Dictionary<string, object> Delayed = new Dictionary<string, object>();
        readonly Dictionary<string, object> collections = new Dictionary<string, object>();
        public Session Session { get; }
        protected PersistentBase() { }
        protected PersistentBase(Session session) {
            Session = session;
            if (session != null && !session.IsObjectsLoading) {
                session.Created.Add(this);
                AfterConstruction();
            }
        }
        public virtual void AfterConstruction() { }
        /// <summary>
        /// This only records the object for the next commit; XPO's OnChanged also raises the
        /// object's Changed and PropertyChanged events, which nothing raises here.
        /// </summary>
        protected void OnChanged(string propertyName, object oldValue, object newValue) {
            if (Session != null && !Session.IsObjectsLoading) Session.Changed.Add(this);
        }
        protected bool SetPropertyValue<T>(string propertyName, ref T propertyValueHolder, T newValue) {
            if (EqualityComparer<T>.Default.Equals(propertyValueHolder, newValue)) return false;
            T oldValue = propertyValueHolder;
            propertyValueHolder = newValue;
            OnChanged(propertyName, oldValue, newValue);
            return true;
        }
        protected T GetDelayedPropertyValue<T>(string propertyName) {
            if (!Delayed.TryGetValue(propertyName, out object value))
                Delayed[propertyName] = value = Session?.LoadDelayed(this, propertyName);
            return (T)value;
        }
        protected void SetDelayedPropertyValue(string propertyName, object value) {
            Delayed[propertyName] = value;
            OnChanged(propertyName, null, value);
        }
        protected XPCollection<T> GetCollection<T>(string propertyName) {
            if (!collections.TryGetValue(propertyName, out object collection)) {
                var association = (AssociationAttribute)Attribute.GetCustomAttribute(GetType().GetProperty(propertyName), typeof(AssociationAttribute));
                collections[propertyName] = collection = new XPCollection<T>(this, association.Name);
            }
            return (XPCollection<T>)collection;
        }
    }
    [NonPersistent]
    public abstract class XPBaseObject : PersistentBase {
        protected XPBaseObject() { }
        protected XPBaseObject(Session session) : base(session) { }
    }
    [NonPersistent]
    public abstract class XPCustomObject : XPBaseObject {
        protected XPCustomObject() { }
        protected XPCustomObject(Session session) : base(session) { }
    }
    [NonPersistent]
    public abstract class XPObject : XPCustomObject {
        int oid;
        protected XPObject() { }
        protected XPObject(Session session) : base(session) { }
        public int Oid { get => oid; set => SetPropertyValue(nameof(Oid), ref oid, value); }
    }

    /// <summary>The objects whose reference marked with the same association points at the owner.</summary>
    public class XPCollection<T> : IEnumerable<T> {
        readonly PersistentBase owner;
        readonly XPMemberInfo reference;
        internal XPCollection(PersistentBase owner, string associationName) {
            this.owner = owner;
            reference = owner.Session.Dictionary.GetClassInfo(typeof(T)).Members.First(m => m.AssociationName == associationName);
        }
        /// <summary>
        /// Every Count or enumeration runs a new query against the data store, unlike XPO's
        /// XPCollection, which loads its items once and keeps them.
        /// </summary>
        List<T> Items => owner.Session.GetObjects(typeof(T), null, reference.Name, owner.Session.Dictionary.GetClassInfo(owner.GetType()).KeyMember.GetValue(owner)).Where(o => reference.GetValue(o) == owner).Cast<T>().ToList();
        public int Count => Items.Count;
        public void Add(T item) => reference.SetValue(item, owner);
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Loads objects on demand, keeps one instance a row, and commits new, changed and deleted ones.</summary>
    public class Session {
        readonly Dictionary<(string, object), PersistentBase> loaded = new Dictionary<(string, object), PersistentBase>();
        readonly HashSet<string> schemaUpdated = new HashSet<string>();
        internal readonly List<PersistentBase> Created = new List<PersistentBase>();
        internal readonly HashSet<PersistentBase> Changed = new HashSet<PersistentBase>();
        readonly HashSet<PersistentBase> deleted = new HashSet<PersistentBase>();
        public IDataStore DataStore { get; }
        public XPDictionary Dictionary { get; }
        public bool IsObjectsLoading { get; private set; }
        public bool IsModified => Created.Count > 0 || Changed.Count > 0 || deleted.Count > 0;
        public Session(IDataStore dataStore, XPDictionary dictionary = null) {
            DataStore = dataStore;
            Dictionary = dictionary ?? new XPDictionary();
        }

        /// <summary>
        /// The criteria are tested in memory on each loaded row, and objects created but not yet
        /// committed are found too, whereas XPO's FindObject by default sends the criteria to the
        /// store and sees only committed data.
        /// </summary>
        public T FindObject<T>(CriteriaOperator criteria) => GetObjects(typeof(T), criteria).Cast<T>().FirstOrDefault();
        /// <summary>The objects of a type that fit the criteria, those whose column holds value if one is named.</summary>
        public List<object> GetObjects(Type type, CriteriaOperator criteria, string column = null, object value = null) {
            XPClassInfo info = Dictionary.GetClassInfo(type);
            IEnumerable<object> all = info.IsPersistent ? Load(info, column, value) : Enumerable.Empty<object>();
            return all.Concat(Created.Where(type.IsInstanceOfType)).Where(o => !deleted.Contains(o) && (ReferenceEquals(criteria, null) || criteria.Fit(o))).ToList();
        }
        /// <summary>
        /// The key column is always taken to be Oid, so a class keyed by any other member is not
        /// found here.
        /// </summary>
        public object GetObjectByKey(Type type, object key) => Load(Dictionary.GetClassInfo(type), "Oid", key).FirstOrDefault();

        List<object> Load(XPClassInfo info, string column, object value) {
            var members = info.Members.Where(m => !m.IsDelayed).ToList();
            var statement = new SelectStatement { Table = info.TableName, Columns = members.Select(m => m.Name).Append(XPClassInfo.ObjectTypeColumn).ToList(), Column = column, Value = value };
            var result = new List<object>();
            foreach (object[] row in DataStore.SelectData(statement).ResultSet[0].Rows) {
                Type type = Type.GetType((string)row[members.Count], true);
                if (!info.ClassType.IsAssignableFrom(type)) continue;
                if (!loaded.TryGetValue((info.TableName, row[0]), out PersistentBase obj) && type != info.ClassType)
                    obj = (PersistentBase)GetObjectByKey(type, row[0]);
                else if (obj == null) {
                    bool wasLoading = IsObjectsLoading;
                    IsObjectsLoading = true;
                    try {
                        loaded[(info.TableName, row[0])] = obj = (PersistentBase)Activator.CreateInstance(type, this);
                        for (int i = 0; i < members.Count; i++)
                            members[i].SetValue(obj, members[i].ReferenceType != null && row[i] != null ? GetObjectByKey(members[i].ReferenceType, row[i]) : row[i]);
                    }
                    finally { IsObjectsLoading = wasLoading; }
                }
                result.Add(obj);
            }
            return result;
        }
        internal object LoadDelayed(PersistentBase obj, string propertyName) {
            if (Created.Contains(obj)) return null;
            XPClassInfo info = Dictionary.GetClassInfo(obj.GetType());
            XPMemberInfo member = info.Members.First(m => m.Name == propertyName);
            var statement = new SelectStatement { Table = info.TableName, Columns = new List<string> { propertyName }, Column = "Oid", Value = info.KeyMember.GetValue(obj) };
            var rows = DataStore.SelectData(statement).ResultSet[0].Rows;
            return rows.Count == 0 ? null : member.Converter != null ? member.Converter.ConvertFromStorageType(rows[0][0]) : rows[0][0];
        }

        public void Delete(object theObject) {
            var obj = (PersistentBase)theObject;
            if (!Created.Remove(obj)) deleted.Add(obj);
        }
        public void Delete(IEnumerable objects) {
            foreach (object obj in objects.Cast<object>().ToList()) Delete(obj);
        }

        public void CommitChanges() {
            foreach (PersistentBase obj in Created.ToList()) Insert(obj);
            var statements = new List<ModificationStatement>();
            foreach (PersistentBase obj in Changed.Where(o => !deleted.Contains(o))) {
                XPClassInfo info = Dictionary.GetClassInfo(obj.GetType());
                if (!info.IsPersistent) continue;
                UpdateSchema(info);
                statements.Add(Statement(ModificationKind.Update, info, obj, info.KeyMember.GetValue(obj)));
            }
            foreach (PersistentBase obj in deleted) {
                XPClassInfo info = Dictionary.GetClassInfo(obj.GetType());
                statements.Add(new ModificationStatement { Kind = ModificationKind.Delete, Table = info.TableName, Key = info.KeyMember.GetValue(obj) });
                loaded.Remove((info.TableName, info.KeyMember.GetValue(obj)));
            }
            if (statements.Count > 0) DataStore.ModifyData(statements.ToArray());
            Changed.Clear();
            deleted.Clear();
        }
        void Insert(PersistentBase obj) {
            if (!Created.Remove(obj)) return;
            XPClassInfo info = Dictionary.GetClassInfo(obj.GetType());
            if (!info.IsPersistent) return;
            foreach (XPMemberInfo reference in info.Members.Where(m => m.ReferenceType != null))
                if (reference.GetValue(obj) is PersistentBase target) Insert(target);
            UpdateSchema(info);
            object key = info.KeyMember.GetValue(obj);
            if (key is Guid guid && guid == Guid.Empty) info.KeyMember.SetValue(obj, key = Guid.NewGuid());
            ModificationStatement statement = Statement(ModificationKind.Insert, info, obj, key is 0 ? null : key);
            statement.ObjectType = obj.GetType().AssemblyQualifiedName;
            object identity = DataStore.ModifyData(statement).Identities[0];
            if (key is 0) {
                IsObjectsLoading = true;
                info.KeyMember.SetValue(obj, key = identity);
                IsObjectsLoading = false;
            }
            loaded[(info.TableName, key)] = obj;
            Changed.Remove(obj);
        }
        /// <summary>An insert or update of the object's columns but its key, leaving out delayed values never loaded or set.</summary>
        static ModificationStatement Statement(ModificationKind kind, XPClassInfo info, PersistentBase obj, object key) {
            var members = info.Members.Where(m => m != info.KeyMember && (!m.IsDelayed || obj.Delayed.ContainsKey(m.Name))).ToList();
            return new ModificationStatement { Kind = kind, Table = info.TableName, Key = key, Columns = members.Select(m => m.Name).ToList(), Values = members.Select(m => m.GetStoredValue(obj)).ToArray() };
        }
        void UpdateSchema(XPClassInfo info) {
            if (schemaUpdated.Add(info.TableName)) DataStore.UpdateSchema(false, info.Table);
        }
    }

    public static class XpoDefault {
        /// <summary>Understands "XpoProvider=InMemoryDataStore;Data Source=FILE", a store kept in an XML file.</summary>
        public static IDataStore GetConnectionProvider(string connectionString) {
            // The XpoProvider part is ignored and an InMemoryDataStore is always returned; a
            // string without a Data Source part throws from First.
            string file = connectionString.Split(';').Select(p => p.Split('=', 2)).First(p => p[0].Trim() == "Data Source")[1].Trim();
            return new InMemoryDataStore(file);
        }
    }
}

namespace DevExpress.Utils {
    public static class Guard {
        public static void ArgumentNotNull(object value, string name) {
            if (value == null) throw new ArgumentNullException(name);
        }
    }
}
