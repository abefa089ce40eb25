// Stand-in for the host's client side: bills given as JSON, as the start takes them.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.App
{
    public static class BillFile
    {
        /// <summary>
        /// One bill or an array. Keys are property names, an entity is an array of rows, base data
        /// is given by P_Id. A bill with an Id is loaded and the values are set over it; an entity
        /// given replaces its rows, rows with an Id keep it. A new bill has the row of each
        /// single-row entity, and the first row given fills it.
        /// </summary>
        public static DynamicObject[] Read(Context ctx, DynamicObjectType type, string json)
        {
            JsonElement root = JsonDocument.Parse(json).RootElement;
            var items = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : new List<JsonElement> { root };
            return items.Select(item =>
            {
                long id = item.TryGetProperty("Id", out JsonElement idValue) ? idValue.GetInt64() : 0;
                DynamicObject bill = id == 0
                    ? new DynamicObject(type)
                    : BusinessDataServiceHelper.Load(ctx, new object[] { id }, type).FirstOrDefault()
                        ?? throw new KDException("", $"{type.FormId} {id} not found");
                foreach (DynamicObjectType entity in type.Entities.Where(e => e.SingleRow && id == 0))
                {
                    ((DynamicObjectCollection)bill[entity.Name]).Add(new DynamicObject(entity));
                }
                Fill(ctx, bill, item);
                return bill;
            }).ToArray();
        }

        private static void Fill(Context ctx, DynamicObject obj, JsonElement json)
        {
            foreach (JsonProperty property in json.EnumerateObject())
            {
                JsonElement value = property.Value;
                if (value.ValueKind == JsonValueKind.Array)
                {
                    var rows = (DynamicObjectCollection)obj[property.Name];
                    if (rows.DynamicObjectType.SingleRow && rows.Count == 1)
                    {
                        foreach (JsonElement rowValue in value.EnumerateArray().Take(1))
                        {
                            Fill(ctx, rows[0], rowValue);
                        }
                        continue;
                    }
                    var oldRows = rows.ToList();
                    rows.Clear();
                    foreach (JsonElement rowValue in value.EnumerateArray())
                    {
                        long rowId = rowValue.TryGetProperty("Id", out JsonElement idValue) ? idValue.GetInt64() : 0;
                        DynamicObject row = oldRows.FirstOrDefault(r => rowId != 0 && (long)r["Id"] == rowId) ?? new DynamicObject(rows.DynamicObjectType);
                        Fill(ctx, row, rowValue);
                        rows.Add(row);
                    }
                    continue;
                }
                object raw = value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number => value.GetDecimal(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
                Field field = obj.DynamicObjectType.GetFieldByProperty(property.Name);
                if (field == null)
                {
                    obj[property.Name] = raw is decimal number ? (long)number : raw;
                }
                else if (field.FieldType == "base")
                {
                    BillStore.SetBaseData(ctx, obj, field, raw);
                }
                else
                {
                    obj[field.PropertyName] = field.ToValue(raw);
                }
            }
        }
    }
}
