// Stand-in for the host platform's form metadata, read from metadata/forms.xml (copied beside the
// program): forms, their fields, entities and operations with the plug-ins registered on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public class Element
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
    }

    public class FormMetadata
    {
        internal FormMetadata(BusinessInfo businessInfo)
        {
            BusinessInfo = businessInfo;
        }

        public BusinessInfo BusinessInfo { get; }

        private static readonly Lazy<XDocument> Forms = new Lazy<XDocument>(() =>
            XDocument.Load(Path.Combine(AppContext.BaseDirectory, "forms.xml")));

        /// <summary>The form of that id, or null when forms.xml has none.</summary>
        internal static FormMetadata Load(string formId)
        {
            XElement form = Forms.Value.Root.Elements("form").FirstOrDefault(f => (string)f.Attribute("id") == formId);
            if (form == null)
            {
                return null;
            }
            var formElement = new FormElement.FormElement
            {
                Id = formId,
                Name = (string)form.Attribute("name"),
                ParameterObjectId = (string)form.Attribute("param"),
            };
            foreach (XElement op in form.Elements("operation"))
            {
                formElement.FormOperations.Add(new FormOperation
                {
                    Id = (string)op.Attribute("id"),
                    OperationName = { [2052] = (string)op.Attribute("name") },
                    ReLoadKeys = Split((string)op.Attribute("reload"), ','),
                    PlugIns = Split((string)op.Attribute("plugins"), ';'),
                });
            }
            DynamicObjectType header = ReadType(form, "FBillHead", "key", null);
            header.FormId = formId;
            header.Properties["FFormId"] = formId;
            return new FormMetadata(new BusinessInfo(formElement, header));
        }

        private static DynamicObjectType ReadType(XElement element, string name, string keyAttribute, string parentColumn)
        {
            var type = new DynamicObjectType(name)
            {
                Table = (string)element.Attribute("table"),
                KeyColumn = (string)element.Attribute(keyAttribute),
                ParentColumn = parentColumn,
            };
            type.Properties["Id"] = 0L;
            foreach (XElement f in element.Elements("field"))
            {
                string key = (string)f.Attribute("key");
                var field = new Field
                {
                    Key = key,
                    Name = (string)f.Attribute("name"),
                    PropertyName = (string)f.Attribute("property") ?? key,
                    Column = (string)f.Attribute("column") ?? key,
                    FieldType = (string)f.Attribute("type") ?? "text",
                    LookUpForm = (string)f.Attribute("form"),
                };
                type.Fields.Add(field);
                if (field.FieldType == "base")
                {
                    type.Properties[field.PropertyName + "_Id"] = 0L;
                    if (field.LookUpForm != null)
                    {
                        type.Properties[field.PropertyName] = null;
                    }
                }
                else
                {
                    type.Properties[field.PropertyName] = field.ToValue((string)f.Attribute("default"));
                }
            }
            foreach (XElement e in element.Elements("entity"))
            {
                DynamicObjectType entity = ReadType(e, (string)e.Attribute("key"), "pk", (string)e.Attribute("fk"));
                entity.SingleRow = (bool?)e.Attribute("single") ?? false;
                type.Entities.Add(entity);
                type.Properties[entity.Name] = entity;
            }
            return type;
        }

        private static List<string> Split(string text, char separator)
        {
            return (text ?? "").Split(separator, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }
    }

    public class BusinessInfo
    {
        private readonly FormElement.FormElement _form;
        private readonly DynamicObjectType _type;

        internal BusinessInfo(FormElement.FormElement form, DynamicObjectType type)
        {
            _form = form;
            _type = type;
        }

        public FormElement.FormElement GetForm()
        {
            return _form;
        }

        public DynamicObjectType GetDynamicObjectType()
        {
            return _type;
        }

        public List<Field> GetFieldList()
        {
            return _type.Fields.Concat(_type.Entities.SelectMany(e => e.Fields)).ToList();
        }

        public Field GetField(string key)
        {
            return GetFieldList().FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class FormElement : Element
    {
        public string ParameterObjectId { get; internal set; }

        public List<FormOperation> FormOperations { get; } = new List<FormOperation>();

        public FormOperation GetOperation(string operationNumber)
        {
            return FormOperations.FirstOrDefault(o => string.Equals(o.Id, operationNumber, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class FormOperation
    {
        public string Id { get; internal set; }

        /// <summary>The operation's name by locale id.</summary>
        public Dictionary<int, string> OperationName { get; } = new Dictionary<int, string>();

        public List<string> ReLoadKeys { get; internal set; }

        /// <summary>The plug-in classes run on the operation, in order.</summary>
        public List<string> PlugIns { get; internal set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
        public string Key { get; internal set; }
        public string Name { get; internal set; }
        public string PropertyName { get; internal set; }
        public string Column { get; internal set; }
        /// <summary>int, decimal, text, bool, date, or base for a reference held by its id.</summary>
        public string FieldType { get; internal set; }
        /// <summary>The form a base-data field refers to; null keeps the id alone.</summary>
        public string LookUpForm { get; internal set; }

        /// <summary>A value read from the database, a bill file or a plug-in, as this field holds it.</summary>
        public object ToValue(object value)
        {
            bool empty = value == null || value == DBNull.Value || value is string s && s.Length == 0 && FieldType != "text";
            switch (FieldType)
            {
                case "int":
                case "base":
                    return empty ? 0L : Convert.ToInt64(value);
                case "decimal":
                    return empty ? 0m : Convert.ToDecimal(value);
                case "bool":
                    return !empty && (value is string b ? b == "1" || b != "0" && bool.Parse(b) : Convert.ToBoolean(value));
                case "date":
                    return empty ? (object)null : Convert.ToDateTime(value);
                default:
                    return empty ? "" : Convert.ToString(value);
            }
        }
    }
}
