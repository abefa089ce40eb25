/*
 * Marks the given contract entry rows with a change flag and copies the same flag to the change
 * status of the contract with ID fid. Both updates are built as parameterized SQL and run together
 * as one batch.
 */
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.SCM.PUR;

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.XContract
{
    /// <summary>
    /// 变更相关业务逻辑（继承自基类）
    /// </summary>
    public class AbstractContractXOprerationServicePlugIn : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 修改被下游单据引用时的变更状态
        /// </summary>
        /// <param name="fid"></param>
        /// <param name="lstEntryIds"></param>
        /// <param name="changeFlag"></param>
        public void ChangeOrderBillChangeFlag(long fid, List<long> lstEntryIds, PurchaseOrderChangeFlagEnum.ChangeFlag changeFlag)
        {
            List<SqlObject> lstSqlObject = new List<SqlObject>();
            // Nothing runs on a null or empty list, so the contract status is also left as it was.
            if (lstEntryIds == null || lstEntryIds.Count == 0)
            {
                return;
            }
            var sql = @"UPDATE T_CRM_CONTRACTENTRY
                           SET FCHANGEFLAG=@ChangeFlag
                           WHERE FEntryID IN (SELECT FID FROM TABLE(fn_StrSplit(@FEntryID,',',1)))";
            var parameter = new List<SqlParam>
            {
                new SqlParam("@ChangeFlag", KDDbType.AnsiString, changeFlag.ToString()),
                new SqlParam("@FEntryID", KDDbType.udt_inttable, lstEntryIds.ToArray())
            };
            // The entry update is queued first and the contract update second.
            lstSqlObject.Add(new SqlObject(sql, parameter));

            /*订单变更状态本身为订单的属性，此处进行同步处理*/
            var sqlOrder = @"UPDATE T_CRM_CONTRACT SET FCHANGESTATUS =@ChangeStatus WHERE FID = @FID";
            var orderParameter = new List<SqlParam>
            {
                new SqlParam("@ChangeStatus", KDDbType.AnsiString, changeFlag.ToString()),
                new SqlParam("@FID", KDDbType.Int64, fid)
            };
            lstSqlObject.Add(new SqlObject(sqlOrder, orderParameter));

            // Sends both queued statements in one call, passing 300 as the time value.
            DBUtils.ExecuteBatchWithTime(this.Context, lstSqlObject, 300);
        }
    }
}
