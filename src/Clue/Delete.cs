/*
 * Before a lead delete commits, reads the campaign and WeChat marketing links of the leads being
 * deleted from T_CRM_CLUE and recounts each linked record's lead total. The ids gathered from the
 * operation's entities feed one IN query. Each stored link then yields a MERGE from
 * WriteBackHelper, and all the MERGEs run in a single batch inside the same transaction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.CRM.Entity;

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.Clue
{
    /// <summary>
    /// 线索删除操作服务端插件
    /// </summary>
    [Description("线索删除操作服务端插件")]
    public class Delete : AbstractOperationServicePlugIn
    {
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            // Entity ids in operation order; an entity whose Id is null or DBNull adds 0 rather
            // than being dropped.
            List<int> ids = new List<int>();
            int iCID = 0;
            foreach (DynamicObject dataEntity in e.DataEntitys)
            {
                iCID = 0;
                if (dataEntity["Id"] != null &&
                    dataEntity["Id"] != System.DBNull.Value)
                {
                    iCID = Convert.ToInt32(dataEntity["Id"]);
                }
                ids.Add(iCID);
            }
            // Only an operation with no entities ends here, since every entity adds one entry.
            if (ids.Count ==0)
            {
                return;
            }
            // The same id text is both the IN list of this query and the exclusion list passed to
            // each recount below.
            string sIDS = StringHelper.ListToStringForSqlIN(ids);
            string sql = string.Format("SELECT FID,FMARACTIVITYID,FWEIXINMARKETINGID FROM T_CRM_CLUE WHERE FID IN({0})",
                sIDS);

            DynamicObjectCollection dycResult = DBUtils.ExecuteDynamicObject(this.Context, sql);
            if (dycResult == null || dycResult.Count == 0)
            {
                return;
            }
            int iClueID = 0;
            int iMARACTIVITYID = 0;
            int iWEIXINMARKETINGID = 0;
            List<SqlObject> lstCmd = new List<SqlObject>();
            foreach (DynamicObject dy in dycResult)
            {
                iClueID = 0;
                iMARACTIVITYID = 0;
                iWEIXINMARKETINGID = 0;
                if (dy["FID"] != null &&
                    dy["FID"] != System.DBNull.Value)
                {
                    iClueID = Convert.ToInt32(dy["FID"]);
                }
                if (dy["FMARACTIVITYID"] != null &&
                    dy["FMARACTIVITYID"] != System.DBNull.Value)
                {
                    iMARACTIVITYID = Convert.ToInt32(dy["FMARACTIVITYID"]);
                }
                if (dy["FWEIXINMARKETINGID"] != null &&
                    dy["FWEIXINMARKETINGID"] != System.DBNull.Value)
                {
                    iWEIXINMARKETINGID = Convert.ToInt32(dy["FWEIXINMARKETINGID"]);
                }
                // Rows whose FID reads as null or 0 build no command. A campaign or marketing link
                // that is null, DBNull or 0 likewise skips that recount.
                if (iClueID == 0)
                {
                    continue;
                }

                if (iMARACTIVITYID != 0)
                {
                    // Type 0 counts the campaign's leads other than those in sIDS, so the figure
                    // already leaves out every lead being deleted.
                    SqlObject cmd = WriteBackHelper.GetWriteBackMarketActivityCommonSql(
                        this.Context, sIDS, iMARACTIVITYID, 0);
                    // Two deleted leads in the same campaign add two identical commands, and each
                    // sets the same count.
                    lstCmd.Add(cmd);
                }
                if (iWEIXINMARKETINGID != 0)
                {
                    SqlObject cmd = WriteBackHelper.GetWriteBackWXMarketingCommonSql(
                                           this.Context, sIDS, iWEIXINMARKETINGID, 0);
                    lstCmd.Add(cmd);
                }
            }
            if (lstCmd.Count > 0)
            {
                // Nothing runs when none of the deleted leads had a link.
                DBUtils.ExecuteBatch(this.Context, lstCmd);
            }
        }
    }
}
