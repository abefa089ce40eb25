// Stand-in for the host platform itself: the operation pipeline that runs the plug-ins registered
// in forms.xml, the load and save of bills, and the services that the plug-ins ask for.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS
{
    public class KDException : Exception
    {
        /// <summary>
        /// The code is dropped here and only the message is kept, whereas the host's exception
        /// keeps the code alongside the message.
        /// </summary>
        public KDException(string code, string message)
            : base(message)
        {
        }
    }

    public enum SubSystemType { SCM, CRM }
}

namespace Kingdee.BOS.Resource
{
    public static class ResManager
    {
        /// <summary>The text in the user's language; the stand-in has the one it is given.</summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem)
        {
            return text;
        }
    }
}

namespace Kingdee.BOS.Core.Enums
{
    public static class BOSEnums
    {
        public enum Enu_BillStatus { Z, A, B, C, D }

        public enum Enu_CancelStatus { A, B }
    }
}

namespace Kingdee.BOS.App
{
    /// <summary>Runs an operation on bills as the host does.</summary>
    public static class OperationService
    {
        /// <summary>
        /// Far narrower than the host's pipeline: validators run once, before the transaction; only
        /// Save, Delete, Audit and Cancel write to the tables; any other operation name only raises
        /// the plug-in events; and no status check is made before Delete, Audit or Cancel.
        /// </summary>
        public static IOperationResult Execute(Context ctx, BusinessInfo businessInfo, string operation, DynamicObject[] bills, OperateOption option)
        {
            var result = new OperationResult();
            FormOperation formOperation = businessInfo.GetForm().GetOperation(operation)
                ?? throw new KDException("", $"{businessInfo.GetForm().Id} has no operation {operation}");
            var plugIns = formOperation.PlugIns
                .Select(name => (AbstractOperationServicePlugIn)Activator.CreateInstance(Type.GetType(name, true)))
                .ToList();
            option = option ?? new OperateOption();
            var validators = new AddValidatorsEventArgs();
            foreach (AbstractOperationServicePlugIn plugIn in plugIns)
            {
                plugIn.Context = ctx;
                plugIn.BusinessInfo = businessInfo;
                plugIn.Option = option;
                plugIn.OperationResult = result;
                // Each plug-in gets fresh arguments that are never read afterwards, so any field
                // keys a plug-in adds to them have no effect on what is loaded.
                plugIn.OnPreparePropertys(new PreparePropertysEventArgs());
                plugIn.OnAddValidators(validators);
            }
            var selectedRows = EntitiesOf(bills, "FBillHead");
            plugIns.ForEach(p => p.BeforeExecuteOperationTransaction(new BeforeExecuteOperationTransaction(selectedRows)));

            var validateContext = new ValidateContext(businessInfo, operation);
            foreach (AbstractValidator validator in validators.Validators)
            {
                validator.Validate(EntitiesOf(bills, validator.EntityKey), validateContext, ctx);
            }
            if (validateContext.Errors.Count > 0)
            {
                result.IsSuccess = false;
                result.ValidationErrors.AddRange(validateContext.Errors);
                return result;
            }

            DBUtils.InTransaction(ctx, () =>
            {
                plugIns.ForEach(p => p.BeginOperationTransaction(new BeginOperationTransactionArgs(bills)));
                DynamicObjectType type = businessInfo.GetDynamicObjectType();
                foreach (DynamicObject bill in bills)
                {
                    switch (operation)
                    {
                        case "Save":
                            if (type.Properties.ContainsKey("FDocumentStatus") && (string)bill["FDocumentStatus"] is "" or "Z")
                            {
                                bill["FDocumentStatus"] = "A";
                            }
                            BillStore.Save(ctx, type, bill, 0);
                            break;
                        case "Delete":
                            BillStore.Delete(ctx, type, Convert.ToInt64(bill["Id"]));
                            break;
                        case "Audit":
                            BillStore.SetStatus(ctx, type, bill, "FDocumentStatus", "C");
                            break;
                        case "Cancel":
                            BillStore.SetStatus(ctx, type, bill, "FCancelStatus", "B");
                            break;
                    }
                }
                plugIns.ForEach(p => p.EndOperationTransaction(new EndOperationTransactionArgs(bills)));
            });
            return result;
        }

        private static ExtendedDataEntity[] EntitiesOf(DynamicObject[] bills, string entityKey)
        {
            if (string.IsNullOrEmpty(entityKey) || entityKey == "FBillHead")
            {
                return bills.Select((bill, i) => new ExtendedDataEntity(bill, i, 0)).ToArray();
            }
            return bills.SelectMany((bill, i) => ((DynamicObjectCollection)bill[entityKey])
                .Select((row, j) => new ExtendedDataEntity(row, i, j))).ToArray();
        }
    }

    /// <summary>Bills in the tables that forms.xml names.</summary>
    internal static class BillStore
    {
        public static DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type)
        {
            var bills = new List<DynamicObject>();
            foreach (object id in ids)
            {
                DataTable table = DBUtils.Select(ctx, $"SELECT * FROM {type.Table} WHERE {type.KeyColumn}=$1", Convert.ToInt64(id));
                if (table.Rows.Count > 0)
                {
                    bills.Add(Read(ctx, type, table.Rows[0]));
                }
            }
            return bills.ToArray();
        }

        private static DynamicObject Read(Context ctx, DynamicObjectType type, DataRow row)
        {
            var obj = new DynamicObject(type);
            obj["Id"] = Convert.ToInt64(row[type.KeyColumn]);
            foreach (Field field in type.Fields)
            {
                if (field.FieldType == "base")
                {
                    SetBaseData(ctx, obj, field, row[field.Column]);
                }
                else
                {
                    obj[field.PropertyName] = field.ToValue(row[field.Column]);
                }
            }
            foreach (DynamicObjectType entity in type.Entities)
            {
                var rows = (DynamicObjectCollection)obj[entity.Name];
                DataTable table = DBUtils.Select(ctx, $"SELECT * FROM {entity.Table} WHERE {entity.ParentColumn}=$1 ORDER BY {entity.KeyColumn}", obj["Id"]);
                foreach (DataRow entityRow in table.Rows)
                {
                    rows.Add(Read(ctx, entity, entityRow));
                }
            }
            obj.DataEntityState.FromDatabase = true;
            return obj;
        }

        /// <summary>Sets a base-data field's id, and its object where the field refers to a defined form.</summary>
        public static void SetBaseData(Context ctx, DynamicObject obj, Field field, object id)
        {
            long value = (long)field.ToValue(id);
            obj[field.PropertyName + "_Id"] = value;
            if (field.LookUpForm != null)
            {
                FormMetadata form = FormMetadata.Load(field.LookUpForm);
                obj[field.PropertyName] = value == 0 || form == null
                    ? null
                    : Load(ctx, new object[] { value }, form.BusinessInfo.GetDynamicObjectType()).FirstOrDefault();
            }
        }

        public static void Save(Context ctx, DynamicObjectType type, DynamicObject obj, long parentId)
        {
            long id = Convert.ToInt64(obj["Id"]);
            bool isNew = id == 0;
            if (isNew)
            {
                id = Convert.ToInt64(DBUtils.Select(ctx, "SELECT nextval('SEQ_BILL_ID')").Rows[0][0]);
                obj["Id"] = id;
            }
            var columns = type.Fields.Select(f => f.Column).ToList();
            var values = type.Fields.Select(f => f.FieldType == "base" ? obj[f.PropertyName + "_Id"] : f.ToValue(obj[f.PropertyName])).ToList();
            if (type.ParentColumn != null)
            {
                columns.Add(type.ParentColumn);
                values.Add(parentId);
            }
            values.Add(id);
            if (isNew)
            {
                columns.Add(type.KeyColumn);
                DBUtils.Select(ctx, $"INSERT INTO {type.Table} ({string.Join(",", columns)}) VALUES ({string.Join(",", columns.Select((c, i) => "$" + (i + 1)))})", values.ToArray());
            }
            else
            {
                DBUtils.Select(ctx, $"UPDATE {type.Table} SET {string.Join(",", columns.Select((c, i) => $"{c}=${i + 1}"))} WHERE {type.KeyColumn}=${values.Count}", values.ToArray());
            }
            foreach (DynamicObjectType entity in type.Entities)
            {
                var rows = (DynamicObjectCollection)obj[entity.Name];
                long[] kept = rows.Select(r => Convert.ToInt64(r["Id"])).Where(r => r != 0).ToArray();
                DBUtils.Select(ctx, $"DELETE FROM {entity.Table} WHERE {entity.ParentColumn}=$1 AND NOT ({entity.KeyColumn}=ANY($2))", id, kept);
                foreach (DynamicObject row in rows)
                {
                    Save(ctx, entity, row, id);
                }
            }
        }

        public static void Delete(Context ctx, DynamicObjectType type, long id)
        {
            foreach (DynamicObjectType entity in type.Entities)
            {
                DBUtils.Select(ctx, $"DELETE FROM {entity.Table} WHERE {entity.ParentColumn}=$1", id);
            }
            DBUtils.Select(ctx, $"DELETE FROM {type.Table} WHERE {type.KeyColumn}=$1", id);
        }

        public static void SetStatus(Context ctx, DynamicObjectType type, DynamicObject bill, string property, string status)
        {
            bill[property] = status;
            DBUtils.Select(ctx, $"UPDATE {type.Table} SET {type.GetFieldByProperty(property).Column}=$1 WHERE {type.KeyColumn}=$2", status, bill["Id"]);
        }
    }

    /// <summary>The host's services, as ServiceHelper and the service factories hand them out.</summary>
    internal class HostService : IMetaDataService, IViewService, ISaveService, ISystemParameterService, IUserParameterService, ITimeService
    {
        public static readonly HostService Instance = new HostService();

        /// <summary>
        /// The context and loadReferenceMetadata are ignored here; the form always comes from
        /// forms.xml.
        /// </summary>
        public FormMetadata Load(Context ctx, string formId, bool loadReferenceMetadata = true)
        {
            return FormMetadata.Load(formId);
        }

        public DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type)
        {
            return BillStore.Load(ctx, ids, type);
        }

        public IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option = null)
        {
            return OperationService.Execute(ctx, businessInfo, "Save", dataEntities, option);
        }

        /// <summary>
        /// acctBookId is ignored here and plays no part in the lookup; with the default userId of
        /// 0, only rows stored with FUSERID 0 match.
        /// </summary>
        public object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key, long userId = 0)
        {
            DataTable table = DBUtils.Select(ctx, "SELECT FVALUE FROM T_PARAMETER WHERE FORGID=$1 AND FUSERID=$2 AND FFORMID=$3 AND FKEY=$4",
                orgId, userId, formId, key);
            return table.Rows.Count > 0 ? table.Rows[0][0] : null;
        }

        /// <summary>
        /// parameterKind is ignored here; stored keys with no matching field are skipped, and
        /// fields with no stored row keep the defaults of the new object.
        /// </summary>
        public DynamicObject Load(Context ctx, BusinessInfo businessInfo, long userId, string formId, string parameterKind)
        {
            DynamicObjectType type = businessInfo.GetDynamicObjectType();
            var parameter = new DynamicObject(type);
            DataTable table = DBUtils.Select(ctx, "SELECT FKEY,FVALUE FROM T_PARAMETER WHERE FUSERID=$1 AND FFORMID=$2", userId, formId);
            foreach (DataRow row in table.Rows)
            {
                Field field = type.GetFieldByProperty((string)row["FKEY"]);
                if (field != null)
                {
                    parameter[field.PropertyName] = field.ToValue(row["FVALUE"]);
                }
            }
            return parameter;
        }

        public DateTime GetSystemDateTime(Context ctx)
        {
            return Convert.ToDateTime(DBUtils.Select(ctx, "SELECT LOCALTIMESTAMP").Rows[0][0]);
        }
    }

    public static class ServiceHelper
    {
        public static T GetService<T>()
        {
            return (T)(object)HostService.Instance;
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IMetaDataService
    {
        FormMetadata Load(Context ctx, string formId, bool loadReferenceMetadata = true);
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type);
    }

    public interface ISaveService
    {
        IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option = null);
    }

    public interface ISystemParameterService
    {
        /// <summary>The value stored for the org (-1: system-wide), form and key; null when none is.</summary>
        object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key, long userId = 0);
    }

    public interface IUserParameterService
    {
        DynamicObject Load(Context ctx, BusinessInfo businessInfo, long userId, string formId, string parameterKind);
    }

    public interface ITimeService
    {
        DateTime GetSystemDateTime(Context ctx);
    }

    public static class ServiceFactory
    {
        /// <summary>
        /// The context is ignored here: each of these factories hands out the one shared
        /// HostService instance.
        /// </summary>
        public static IMetaDataService GetMetaDataService(Context ctx)
        {
            return App.ServiceHelper.GetService<IMetaDataService>();
        }

        public static IUserParameterService GetUserParameterService(Context ctx)
        {
            return App.ServiceHelper.GetService<IUserParameterService>();
        }

        public static ITimeService GetTimeService(Context ctx)
        {
            return App.ServiceHelper.GetService<ITimeService>();
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class MetaDataServiceHelper
    {
        public static FormMetadata Load(Context ctx, string formId)
        {
            return App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, formId);
        }
    }

    public static class BusinessDataServiceHelper
    {
        public static DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type)
        {
            return App.ServiceHelper.GetService<IViewService>().Load(ctx, ids, type);
        }

        public static IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities)
        {
            return App.ServiceHelper.GetService<ISaveService>().Save(ctx, businessInfo, dataEntities);
        }
    }
}
