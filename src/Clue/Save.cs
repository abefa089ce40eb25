/*
 * Keeps the FPOTENTIALCLUECOUNT totals of campaigns and WeChat marketing records in step with lead
 * saves, using two passes inside the save transaction. BeginOperationTransaction reads the links
 * stored in T_CRM_CLUE for the saved ids and recounts each of those records without the saved
 * leads. EndOperationTransaction reads the links on the saved entities and recounts those records
 * over all their leads. For example, lead 5 moved from campaign 10 to campaign 20 has campaign 10
 * recounted without it in the first pass and campaign 20 recounted with it in the second.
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
    /// 线索保存操作服务端插件
    /// </summary>
    [Description("线索保存操作服务端插件")]
    public class Save : AbstractOperationServicePlugIn
    {
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            // A null or DBNull Id becomes 0 and still joins the list, so the query below can carry
            // 0 among its ids.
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
            if (ids.Count ==0)
            {
                return;
            }
            string sIDS = StringHelper.ListToStringForSqlIN(ids);
            string sql = string.Format("SELECT FID,FMARACTIVITYID,FWEIXINMARKETINGID FROM T_CRM_CLUE WHERE FID IN({0})",
                sIDS);

            // These columns are the links as held in the table, which can differ from the links on
            // the entities being saved; this pass works only from this stored state.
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
                // A row without a usable FID builds no command, whatever its links.
                if (iClueID == 0)
                {
                    continue;
                }

                // Type 0 leaves the saved leads out of the count; where a link is unchanged, the
                // end-of-transaction pass counts them back in.
                if (iMARACTIVITYID != 0)
                {
                    SqlObject cmd = WriteBackHelper.GetWriteBackMarketActivityCommonSql(
                        this.Context, sIDS, iMARACTIVITYID, 0);
                    lstCmd.Add(cmd);
                }
                if (iWEIXINMARKETINGID != 0)
                {
                    SqlObject cmd = WriteBackHelper.GetWriteBackWXMarketingCommonSql(
                                           this.Context, sIDS, iWEIXINMARKETINGID, 0);
                    lstCmd.Add(cmd);
                }
            }
            // All recounts of this pass run together in one batch, separate from the batch the end
            // pass builds.
            if (lstCmd.Count > 0)
            {
                DBUtils.ExecuteBatch(this.Context, lstCmd);
            }
        }

        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // No database read happens here. The links come straight from the saved entities, and
            // each is recounted with type 1, so every lead linked to it is counted, including the
            // ones just saved.
            List<SqlObject> lstCmd = new List<SqlObject>();
            int iMARACTIVITYID;
            int iWEIXINMARKETINGID;
            SqlObject cmd;
            foreach (DynamicObject dataEntity in e.DataEntitys)
            {
                iMARACTIVITYID = 0;
                iWEIXINMARKETINGID = 0;
                // A link value of 0 or DBNull leaves the id at 0, so no recount is built for that
                // link.
                if (dataEntity["FMARACTIVITYID_id"].ToString() != "0" &&
                    dataEntity["FMARACTIVITYID_id"] != null &&
                    dataEntity["FMARACTIVITYID_id"] != System.DBNull.Value)
                {
                    iMARACTIVITYID = Convert.ToInt32(dataEntity["FMARACTIVITYID_id"]);
                }
                if (dataEntity["FWEIXINMARKETINGID_id"].ToString() != "0" &&
                    dataEntity["FWEIXINMARKETINGID_id"] != null &&
                    dataEntity["FWEIXINMARKETINGID_id"] != System.DBNull.Value)
                {
                    iWEIXINMARKETINGID = Convert.ToInt32(dataEntity["FWEIXINMARKETINGID_id"]);
                }
                if (iMARACTIVITYID != 0)
                {
                    // Type 1 adds no NOT IN clause, so the "0" id text has no effect on the
                    // statement.
                    cmd = WriteBackHelper.GetWriteBackMarketActivityCommonSql(
                        this.Context, "0", iMARACTIVITYID, 1);
                    lstCmd.Add(cmd);
                }
                if (iWEIXINMARKETINGID != 0)
                {
                    cmd = WriteBackHelper.GetWriteBackWXMarketingCommonSql(
                                           this.Context, "0", iWEIXINMARKETINGID, 1);
                    lstCmd.Add(cmd);
                }
            }
            
            // If no saved entity has a link, the list stays empty and no batch runs.
            if (lstCmd.Count > 0)
            {
                DBUtils.ExecuteBatch(this.Context, lstCmd);
            }
        }

    }
}
