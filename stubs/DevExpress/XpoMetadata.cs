// Stand-in for DevExpress XPO's metadata: how a persistent class maps to a table and its columns.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using DevExpress.Xpo.DB;

namespace DevExpress.Xpo.Metadata {
    /// <summary>
    /// This class is concrete here, while XPO's XPDictionary is abstract and used through
    /// ReflectionDictionary.
    /// </summary>
    public class XPDictionary {
        readonly Dictionary<Type, XPClassInfo> classes = new Dictionary<Type, XPClassInfo>();
        public XPClassInfo GetClassInfo(Type type) {
            lock (classes) {
                if (!classes.TryGetValue(type, out XPClassInfo info)) classes[type] = info = new XPClassInfo(this, type);
                return info;
            }
        }
    }

    /// <summary>
    /// A class is persistent unless it declares [NonPersistent] itself. Its table is its name, or its
    /// parent's under MapInheritance(ParentTable); its columns are its public read-write properties and
    /// its [Persistent] members, the key Oid first, plus ObjectType, the class of the row.
    /// </summary>
    public class XPClassInfo {
        public const string ObjectTypeColumn = "ObjectType";
        public Type ClassType { get; }
        public string TableName { get; }
        public bool IsPersistent { get; }
        public List<XPMemberInfo> Members { get; } = new List<XPMemberInfo>();
        /// <summary>
        /// The key is found only by the name Oid, whereas XPO also takes a member marked with its
        /// Key attribute, so a class keyed another way has no KeyMember in this stub.
        /// </summary>
        public XPMemberInfo KeyMember => Members.FirstOrDefault(m => m.Name == "Oid");
        public DBTable Table => new DBTable { Name = TableName, Columns = Members.Select(m => m.Name).Append(ObjectTypeColumn).ToList() };
        internal XPClassInfo(XPDictionary dictionary, Type type) {
            ClassType = type;
            IsPersistent = typeof(PersistentBase).IsAssignableFrom(type) && !type.IsDefined(typeof(NonPersistentAttribute), false);
            var map = (MapInheritanceAttribute)Attribute.GetCustomAttribute(type, typeof(MapInheritanceAttribute), false);
            TableName = map?.MapType == MapInheritanceType.ParentTable ? dictionary.GetClassInfo(type.BaseType).TableName : type.Name;
            for (Type t = type; t != typeof(object); t = t.BaseType)
                foreach (MemberInfo member in t.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                    bool readWrite = member is PropertyInfo p && p.GetGetMethod() != null && p.GetSetMethod() != null;
                    if ((member is PropertyInfo || member is FieldInfo) && (readWrite || member.IsDefined(typeof(PersistentAttribute)))
                        && !member.IsDefined(typeof(NonPersistentAttribute)) && Members.All(m => m.Name != member.Name))
                        Members.Add(new XPMemberInfo(dictionary, member));
                }
            Members.Sort((a, b) => (b.Name == "Oid").CompareTo(a.Name == "Oid"));
        }
    }

    public class XPMemberInfo {
        readonly XPDictionary dictionary;
        readonly MemberInfo member;
        public string Name => member.Name;
        public bool IsDelayed => member.IsDefined(typeof(DelayedAttribute));
        public string AssociationName => member.GetCustomAttribute<AssociationAttribute>()?.Name;
        public ValueConverter Converter { get; }
        /// <summary>The persistent class a reference member points at; its column holds that object's key.</summary>
        public Type ReferenceType { get; }
        internal XPMemberInfo(XPDictionary dictionary, MemberInfo member) {
            this.dictionary = dictionary;
            this.member = member;
            Type type = member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;
            if (typeof(PersistentBase).IsAssignableFrom(type)) ReferenceType = type;
            Type converter = member.GetCustomAttribute<ValueConverterAttribute>()?.ConverterType;
            if (converter != null) Converter = (ValueConverter)Activator.CreateInstance(converter);
        }
        public object GetValue(object obj) {
            if (IsDelayed) return ((PersistentBase)obj).Delayed.TryGetValue(Name, out object value) ? value : null;
            return member is PropertyInfo p ? p.GetValue(obj) : ((FieldInfo)member).GetValue(obj);
        }
        public void SetValue(object obj, object value) {
            if (member is PropertyInfo p) p.SetValue(obj, value);
            else ((FieldInfo)member).SetValue(obj, value);
        }
        /// <summary>The value as its column holds it: a reference as its key, through the converter if any.</summary>
        public object GetStoredValue(object obj) {
            object value = GetValue(obj);
            if (ReferenceType != null && value != null) value = dictionary.GetClassInfo(value.GetType()).KeyMember.GetValue(value);
            return Converter != null ? Converter.ConvertToStorageType(value) : value;
        }
    }

    public abstract class ValueConverter {
        public abstract object ConvertToStorageType(object value);
        public abstract object ConvertFromStorageType(object value);
    }

    /// <summary>Stores a byte array deflated.</summary>
    public class CompressionConverter : ValueConverter {
        public override object ConvertToStorageType(object value) {
            if (value == null) return null;
            var output = new MemoryStream();
            using (var deflate = new DeflateStream(output, CompressionLevel.Optimal)) deflate.Write((byte[])value);
            return output.ToArray();
        }
        public override object ConvertFromStorageType(object value) {
            if (value == null) return null;
            var output = new MemoryStream();
            using (var deflate = new DeflateStream(new MemoryStream((byte[])value), CompressionMode.Decompress)) deflate.CopyTo(output);
            return output.ToArray();
        }
    }
}
