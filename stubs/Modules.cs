// Stand-in for the other modules that the plug-ins import: the supply-chain and manufacturing
// enums, the contract change handler and contract service of the CRM module, and the credit module.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.SCM.PUR;
using Kingdee.K3.CRM.Contracts;
using Kingdee.K3.CRM.Entity;

namespace Kingdee.K3.Core.SCM.PUR
{
    public static class PurchaseOrderChangeFlagEnum
    {
        public enum ChangeFlag { UnChange, Changing, Changed }
    }
}

namespace Kingdee.K3.Core.BD.Enums
{
    public enum Enu_MtrlInvpty
    {
        /// <summary>The inventory property that marks BOM-version tracking on a material.</summary>
        BOMVersion = 6
    }
}

namespace Kingdee.K3.Core.MFG.EnumConst.Enums
{
    public enum Enu_MOREQ_Status { PLANNED, PLANCONFIRMED, RELEASED, STARTED, CLOSED, FINISHED }
}

namespace Kingdee.K3.Core.MFG.EntityHelper
{
    public static class DataEntityExtend
    {
        /// <summary>The property's value as T; defValue when the object, the property or the value is missing or does not convert.</summary>
        public static T GetDynamicObjectItemValue<T>(this DynamicObject obj, string name, T defValue)
        {
            if (obj == null || !obj.DynamicObjectType.Properties.ContainsKey(name) || obj[name] == null || obj[name] == DBNull.Value)
            {
                return defValue;
            }
            try
            {
                return (T)Convert.ChangeType(obj[name], typeof(T));
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                return defValue;
            }
        }
    }
}

namespace Kingdee.K3.CRM.Entity
{
    /// <summary>One stored snapshot of a contract: its id, its version, a status ("C": the original) and its data.</summary>
    public class OrderVersion
    {
        public long BillId { get; set; }
        public string Version { get; set; }
        public string Status { get; set; }
        public string Data { get; set; }
    }
}

namespace Kingdee.K3.CRM.Core
{
    /// <summary>Merges a change order into the contract it changes.</summary>
    public class ContractChangeHandler
    {
        private List<string> _entityKeys = new List<string>();

        public ContractChangeHandler(Context ctx)
        {
        }

        public BusinessInfo orderBusinessInfo;
        public List<string> LstNotFields;
        public DynamicObject BaseOrderData;
        public DynamicObject changeOrderData;
        public bool para_IsUseTaxCombination;

        /// <summary>Takes the contract form's entities, the ones a merge carries over.</summary>
        public void SetCommonVarValue()
        {
            _entityKeys = orderBusinessInfo.GetDynamicObjectType().Entities.Select(e => e.Name).ToList();
        }

        /// <summary>
        /// Writes the source's values onto the target, but Id, FFormId and notFields; with entities,
        /// a source row whose PKIDX is a target row's Id updates it, one with PKIDX 0 is added, and
        /// target rows that no source row points at are removed.
        /// </summary>
        public void SetNewDataFromOriginalData(DynamicObject target, DynamicObject source, bool withEntities, List<string> notFields)
        {
            CopyValues(target, source, notFields);
            if (!withEntities)
            {
                return;
            }
            foreach (string key in _entityKeys.Where(k => source.DynamicObjectType.Properties.ContainsKey(k)))
            {
                var targetRows = (DynamicObjectCollection)target[key];
                var merged = new List<DynamicObject>();
                foreach (DynamicObject row in (DynamicObjectCollection)source[key])
                {
                    long pk = Convert.ToInt64(row["PKIDX"]);
                    DynamicObject dest = pk == 0
                        ? new DynamicObject(targetRows.DynamicObjectType)
                        : targetRows.FirstOrDefault(r => Convert.ToInt64(r["Id"]) == pk);
                    if (dest != null)
                    {
                        CopyValues(dest, row, notFields);
                        merged.Add(dest);
                    }
                }
                targetRows.Clear();
                merged.ForEach(targetRows.Add);
            }
        }

        private static void CopyValues(DynamicObject target, DynamicObject source, List<string> notFields)
        {
            foreach (string name in source.DynamicObjectType.Properties.Keys)
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(name, "Id") && !StringComparer.OrdinalIgnoreCase.Equals(name, "FFormId")
                    && !(notFields ?? new List<string>()).Contains(name, StringComparer.OrdinalIgnoreCase)
                    && target.DynamicObjectType.Properties.ContainsKey(name) && !(source[name] is DynamicObjectCollection))
                {
                    target[name] = source[name];
                }
            }
        }

        public void UpdateChangeFlagToChangedWhenActive(DynamicObject contract)
        {
            contract["FChangeStatus"] = PurchaseOrderChangeFlagEnum.ChangeFlag.Changed;
        }

        public OrderVersion SetOrderVersionObjectForSave(BusinessInfo businessInfo, DynamicObject bill, string status)
        {
            return new OrderVersion
            {
                BillId = Convert.ToInt64(bill["Id"]),
                Version = Convert.ToString(bill["VersionNo"]),
                Status = status,
                Data = JsonSerializer.Serialize(ToData(bill)),
            };
        }

        /// <summary>The object's own values, its rows nested; referred objects are held by their ids.</summary>
        private static Dictionary<string, object> ToData(DynamicObject obj)
        {
            var data = new Dictionary<string, object>();
            foreach (string name in obj.DynamicObjectType.Properties.Keys)
            {
                object value = obj[name];
                if (value is DynamicObjectCollection rows)
                {
                    data[name] = rows.Select(ToData).ToList();
                }
                else if (!(value is DynamicObject))
                {
                    data[name] = value is Enum ? value.ToString() : value;
                }
            }
            return data;
        }
    }
}

namespace Kingdee.K3.CRM.Contracts
{
    public interface IContractService
    {
        bool CheckIsHasSaveContractOriginalVersion(Context ctx, long contractId);

        void SaveOrderChangeVersionData(Context ctx, List<OrderVersion> versions, bool isFirstNewSave = false);

        void BatchUpdateXContractNo(Context ctx, Dictionary<long, string> changeOrderNos);
    }

    public static class ServiceFactory
    {
        public static IContractService GetContractService(Context ctx)
        {
            return new ContractService();
        }
    }

    /// <summary>The contract's version snapshots in T_SCM_BILLCHANGEVERSIONS, and its change-order number.</summary>
    internal class ContractService : IContractService
    {
        public bool CheckIsHasSaveContractOriginalVersion(Context ctx, long contractId)
        {
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, "SELECT FID FROM T_SCM_BILLCHANGEVERSIONS WHERE FSTATUS='C' AND FOLDFID=@FOldFId",
                new SqlParam("@FOldFId", KDDbType.Int64, contractId)))
            {
                return reader.Read();
            }
        }

        public void SaveOrderChangeVersionData(Context ctx, List<OrderVersion> versions, bool isFirstNewSave = false)
        {
            var commands = new List<SqlObject>();
            foreach (OrderVersion version in versions)
            {
                var param = new List<SqlParam>
                {
                    new SqlParam("@FOldFId", KDDbType.Int64, version.BillId),
                    new SqlParam("@FVersion", KDDbType.String, version.Version),
                    new SqlParam("@FStatus", KDDbType.String, version.Status),
                    new SqlParam("@FData", KDDbType.String, version.Data),
                };
                commands.Add(new SqlObject("DELETE FROM T_SCM_BILLCHANGEVERSIONS WHERE FOLDFID=@FOldFId AND FVERSION=@FVersion AND FSTATUS=@FStatus", param));
                commands.Add(new SqlObject("INSERT INTO T_SCM_BILLCHANGEVERSIONS (FOLDFID,FVERSION,FSTATUS,FDATA) VALUES (@FOldFId,@FVersion,@FStatus,@FData)", param));
            }
            DBUtils.ExecuteBatch(ctx, commands);
        }

        public void BatchUpdateXContractNo(Context ctx, Dictionary<long, string> changeOrderNos)
        {
            DBUtils.ExecuteBatch(ctx, changeOrderNos.Values.Select(no => new SqlObject(
                "UPDATE T_CRM_CONTRACT SET FXCONTRACTNO='' WHERE FXCONTRACTNO=@FXContractNo",
                new List<SqlParam> { new SqlParam("@FXContractNo", KDDbType.String, no) })).ToList());
        }
    }
}

namespace Kingdee.K3.CRM.ServiceHelper
{
    public static class ContractServiceHelper
    {
        public static void SaveOrderChangeVersionData(Context ctx, List<OrderVersion> versions)
        {
            ServiceFactory.GetContractService(ctx).SaveOrderChangeVersionData(ctx, versions);
        }
    }
}

namespace Kingdee.K3.BD.Contracts.SCM
{
    public interface ISCMCREServiceForBD
    {
        void ReBuildCreditDataByBill(Context ctx, string formId, long billId, List<long> oldEntryIds);
    }

    /// <summary>The credit module's plain stand-in: it logs what it is asked to rebuild.</summary>
    internal class CreditServiceStandIn : ISCMCREServiceForBD
    {
        public void ReBuildCreditDataByBill(Context ctx, string formId, long billId, List<long> oldEntryIds)
        {
            Console.WriteLine($"credit rebuilt: form {formId}, bill {billId}, old entries {string.Join(",", oldEntryIds ?? new List<long>())}");
        }
    }
}

namespace Kingdee.K3.BD.Contracts
{
    public static class ServiceFactory
    {
        public static T GetService<T>(Context ctx)
        {
            return (T)(object)new SCM.CreditServiceStandIn();
        }
    }
}
