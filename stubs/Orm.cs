// Stand-in for the host platform's object model: property bags typed by the form metadata,
// the operation option and the small helpers that the plug-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    /// <summary>
    /// The type of a bill header, an entity row or a query row. Properties maps each property name
    /// (ignoring case) to its default value; an entity's property maps to the entity's own type.
    /// </summary>
    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The form this type belongs to (headers only).</summary>
        public string FormId { get; internal set; }
        public string Table { get; internal set; }
        public string KeyColumn { get; internal set; }
        /// <summary>The column of an entity's table that holds the bill's id.</summary>
        public string ParentColumn { get; internal set; }
        public List<Field> Fields { get; } = new List<Field>();
        public List<DynamicObjectType> Entities { get; } = new List<DynamicObjectType>();
        /// <summary>An entity of exactly one row.</summary>
        public bool SingleRow { get; internal set; }

        /// <summary>The field that backs a property, P or P_Id for base data; null for Id and the rest.</summary>
        public Field GetFieldByProperty(string property)
        {
            return Fields.Find(f => string.Equals(f.PropertyName, property, StringComparison.OrdinalIgnoreCase)
                || f.FieldType == "base" && string.Equals(f.PropertyName + "_Id", property, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DataEntityState
    {
        public bool FromDatabase { get; set; }
    }

    public class DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType type)
        {
            DynamicObjectType = type;
            foreach (KeyValuePair<string, object> property in type.Properties)
            {
                _values[property.Key] = property.Value is DynamicObjectType entity
                    ? new DynamicObjectCollection(entity, this)
                    : property.Value;
            }
        }

        public DynamicObjectType DynamicObjectType { get; }

        public object Parent { get; set; }

        public DataEntityState DataEntityState { get; } = new DataEntityState();

        public object this[string name]
        {
            get
            {
                if (!_values.TryGetValue(name, out object value))
                {
                    throw new ArgumentException($"{DynamicObjectType.Name} has no property {name}");
                }
                return value;
            }
            set
            {
                if (!_values.ContainsKey(name))
                {
                    throw new ArgumentException($"{DynamicObjectType.Name} has no property {name}");
                }
                _values[name] = value;
            }
        }

        /// <summary>Takes the value of every property that both objects have.</summary>
        public void CopyAllPropertyValues(DynamicObject source)
        {
            foreach (string name in DynamicObjectType.Properties.Keys)
            {
                if (source.DynamicObjectType.Properties.ContainsKey(name))
                {
                    this[name] = source[name];
                }
            }
        }
    }

    /// <summary>The rows of an entity; a row added gets the owning object as its Parent.</summary>
    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        private readonly object _parent;

        public DynamicObjectCollection(DynamicObjectType type, object parent = null)
        {
            DynamicObjectType = type;
            _parent = parent;
        }

        public DynamicObjectType DynamicObjectType { get; }

        protected override void InsertItem(int index, DynamicObject item)
        {
            if (_parent != null)
            {
                item.Parent = _parent;
            }
            base.InsertItem(index, item);
        }
    }
}

namespace Kingdee.BOS.Orm
{
    /// <summary>Named values that travel with an operation and into the operations it starts.</summary>
    public class OperateOption
    {
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();

        public T GetVariableValue<T>(string name, T defValue)
        {
            return _variables.TryGetValue(name, out object value) && value is T typed ? typed : defValue;
        }

        public void SetVariableValue(string name, object value)
        {
            _variables[name] = value;
        }
    }
}

namespace Kingdee.BOS.Util
{
    using Kingdee.BOS.Orm.DataEntity;

    public static class ObjectUtils
    {
        public static bool IsNullOrEmpty(object value)
        {
            return value == null || value is string text && text.Length == 0 || value is ICollection items && items.Count == 0;
        }

        /// <summary>A deep copy: entity rows and referred objects are copied too.</summary>
        public static object CreateCopy(object source)
        {
            if (!(source is DynamicObject obj))
            {
                return source;
            }
            var copy = new DynamicObject(obj.DynamicObjectType);
            copy.DataEntityState.FromDatabase = obj.DataEntityState.FromDatabase;
            foreach (string name in obj.DynamicObjectType.Properties.Keys)
            {
                if (obj[name] is DynamicObjectCollection rows)
                {
                    var copyRows = (DynamicObjectCollection)copy[name];
                    foreach (DynamicObject row in rows)
                    {
                        copyRows.Add((DynamicObject)CreateCopy(row));
                    }
                }
                else
                {
                    copy[name] = CreateCopy(obj[name]);
                }
            }
            return copy;
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
