/*
 * Before opportunities are deleted, recalculates the marketing activity and WeChat marketing
 * records they point to. It reads each opportunity's two link columns from T_CRM_OPPORTUNITY. For
 * each link it builds one MERGE through WriteBackHelper with iType 0, which leaves out every
 * opportunity in the deleted set, then runs all statements in one batch. The stored count,
 * estimated income and won amount therefore no longer include the deleted opportunities.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.CRM.Entity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.Opportunity
{
    [Description("商机删除操作服务端插件")]
    public class Delete: AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 在操作事务开始之时触发，通过该事件可以访问到系统事务开始之前的数据。
        /// 在此事件提取的数据不会重新加载，请注意使用的场景
        /// </summary>
        /// <param name="e"></param>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            List<int> lstObjId = new List<int>();
            int iOppID = 0;
            //提取所有单据内码
            foreach (var item in e.DataEntitys)
            {
                iOppID = 0;
                // An entity without Id still adds 0, so the list is non-empty whenever any entity
                // is present.
                if (item["Id"] != null && item["Id"] != DBNull.Value)
                {
                    iOppID = Convert.ToInt32(item["Id"]);
                }

                lstObjId.Add(iOppID);
            }
            if (lstObjId.Count == 0)
            {
                //无任何单据
                return;
            }
            // sIds holds every deleted ID and goes into each statement, so each recalculation
            // excludes the whole set, not only the current row.
            string sIds = StringHelper.ListToStringForSqlIN(lstObjId);
            //查询商机对应的营销活动ID
            //查询商机对应的微营销ID

            string sql = string.Format(@"SELECT FID,FMARACTIVITYID,FWEIXINMARKETINGID FROM T_CRM_OPPORTUNITY WHERE FID IN({0})", sIds);
            DynamicObjectCollection objs = DBUtils.ExecuteDynamicObject(this.Context, sql);
            if (objs == null || objs.Count == 0)
            {
                //无需要回写的营销活动
                return;
            }
            
            List<SqlObject> lstSql = new List<SqlObject>();
            int iID=0, iMAR=0, iWX=0;
            SqlObject obj;
            foreach (var item in objs)
            {
                iID = 0;
                iMAR = 0;
                iWX = 0;
                if (item["FID"] != null && item["FID"] != DBNull.Value)
                {
                    iID = Convert.ToInt32(item["FID"]);
                }

                if (item["FMARACTIVITYID"] != null && item["FMARACTIVITYID"] != DBNull.Value)
                {
                    iMAR = Convert.ToInt32(item["FMARACTIVITYID"]);
                }

                if (item["FWEIXINMARKETINGID"] != null && item["FWEIXINMARKETINGID"] != DBNull.Value)
                {
                    iWX = Convert.ToInt32(item["FWEIXINMARKETINGID"]);
                }
                // Rows without an FID add no statement, even if they carry links.
                if (iID.Equals(0))
                {
                    continue;
                }

                // Each linked row adds its own statement, so an activity shared by several deleted
                // opportunities is recalculated once per row, with the same result each time.
                if (!iMAR.Equals(0))
                {
                    //回写营销活动
                    obj = WriteBackHelper.GetWriteBackMarketActivityCommonSql(this.Context, sIds, iMAR, 0);
                    lstSql.Add(obj);
                }

                if (!iWX.Equals(0))
                {
                    //回写微营销
                    obj = WriteBackHelper.GetWriteBackWXMarketingCommonSql(this.Context, sIds, iWX, 0);
                    lstSql.Add(obj);
                }
                
            }

            if (lstSql.Count > 0)
            {
                //批量执行SQL
                DBUtils.ExecuteBatch(this.Context, lstSql);
            }


        }
    }
}
