/*
 * Keeps the opportunity count, estimated income and won amount on marketing activities and WeChat
 * marketing records in step with saved opportunities. At transaction start it reads the links
 * stored in T_CRM_OPPORTUNITY for the saved IDs and recalculates those targets without the saved
 * opportunities. At transaction end it recalculates the targets named on the saved entities, with
 * all their opportunities included. WriteBackHelper builds both statements: iType 0 adds an
 * exclusion of the given IDs, and iType 1 counts every linked opportunity. Moving a link from one
 * activity to another thus lowers the old total and raises the new one.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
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

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.Opportunity
{
    /// <summary>
    /// 商机 保存操作服务端插件
    /// </summary>
    [Description("商机保存操作服务端插件")]
    public class Save: AbstractOperationServicePlugIn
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
                if (item["Id"] != null && item["Id"] != DBNull.Value)
                {
                    iOppID = Convert.ToInt32(item["Id"]);
                }

                // An ID of 0 is kept in the list but matches no stored row in the query below.
                lstObjId.Add(iOppID);
            }
            if (lstObjId.Count == 0)
            {
                //无任何单据
                return;
            }
            string sIds = StringHelper.ListToStringForSqlIN(lstObjId);
            //查询商机对应的营销活动ID
            //查询商机对应的微营销ID

            string sql = string.Format(@"SELECT FID,FMARACTIVITYID,FWEIXINMARKETINGID FROM T_CRM_OPPORTUNITY WHERE FID IN({0})", sIds);
            // The links read here are the stored ones, before this save writes the entities' new
            // values.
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

                // A stored value of "0" leaves the ID at 0, so that link adds no statement.
                if (item["FMARACTIVITYID"].ToString() != "0" && item["FMARACTIVITYID"] != null && item["FMARACTIVITYID"] != DBNull.Value)
                {
                    iMAR = Convert.ToInt32(item["FMARACTIVITYID"]);
                }

                if (item["FWEIXINMARKETINGID"].ToString() != "0" && item["FWEIXINMARKETINGID"] != null && item["FWEIXINMARKETINGID"] != DBNull.Value)
                {
                    iWX = Convert.ToInt32(item["FWEIXINMARKETINGID"]);
                }
                if (iID.Equals(0))
                {
                    continue;
                }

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


        /// <summary>
        /// 在操作事务后调用。在一个操作中仅执行一次。
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            //回写营销活动
            List<SqlObject> lstSql = new List<SqlObject>();
            int iMARACTIVITYID, iWXMARKETINGID;
            SqlObject obj;
            foreach (var item in e.DataEntitys)
            {
                iMARACTIVITYID = 0;
                iWXMARKETINGID = 0;
                // The links come from the saved entities rather than the database, so the targets
                // recalculated here are the newly chosen ones.
                if (item["FMARACTIVITYID_id"] != null && item["FMARACTIVITYID_id"] != DBNull.Value)
                {
                    iMARACTIVITYID = Convert.ToInt32(item["FMARACTIVITYID_id"]);
                }
                if (item["FWEIXINMARKETINGID_id"] != null && item["FWEIXINMARKETINGID_id"] != DBNull.Value)
                {
                    iWXMARKETINGID = Convert.ToInt32(item["FWEIXINMARKETINGID_id"]);
                }

                if (iMARACTIVITYID != 0)
                {
                    //回写营销活动

                    obj = WriteBackHelper.GetWriteBackMarketActivityCommonSql(this.Context, "0", iMARACTIVITYID, 1);


                  lstSql.Add(obj);

                  

                }

                if (iWXMARKETINGID != 0)
                {

                    //回写微营销
                    obj = WriteBackHelper.GetWriteBackWXMarketingCommonSql(this.Context, "0", iWXMARKETINGID, 1);
                        lstSql.Add(obj);
                }               

                

            }

            // All write-backs for the saved entities run in one batch after the loop.
            if (lstSql.Count > 0)
            {
                //批量执行SQL
                DBUtils.ExecuteBatch(this.Context, lstSql);
            }
        }


    }

    /// <summary>
    /// 商机回写帮助类
    /// </summary>
    public class WriteBackHelper
    {
        /// <summary>
        /// 回写营销活动
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="sOppIDs">商机ID列表（逗号分隔）</param>
        /// <param name="iMARACTIVITYID">营销活动ID</param>
        /// <param name="iType">类型0：商机列表删除或者失效 1 商机保存或者删除</param>
        public static SqlObject GetWriteBackMarketActivityCommonSql(Context ctx, string sOppIDs, int iMARACTIVITYID,  int iType)
        {
            // Builds a one-row source that counts linked opportunities and sums FESTIMATEINCOME
            // and FWINAMOUNT, then updates the activity row whose FID matches. When no
            // opportunities match, the aggregate still returns one row, so the count becomes 0 and
            // both sums NULL.
            string sql = $@"/*dialect*/
MERGE INTO T_CRM_MarketActivity SOUR USING
(
	SELECT 
    @FMARACTIVITYID AS FMARACTIVITYID
    ,COUNT(P.FID) AS FCOUNT
    ,SUM(FESTIMATEINCOME) AS FESTIMATEINCOME
    ,SUM(FWINAMOUNT) AS FWINAMOUNT
    FROM T_CRM_OPPORTUNITY P
	WHERE P.FMARACTIVITYID=@FMARACTIVITYID {(iType==0 ? " AND P.FID NOT IN (@FID) ":"")}
)DEST ON (DEST.FMARACTIVITYID=SOUR.FID)
WHEN MATCHED THEN 
UPDATE SET SOUR.FPOTENTIALOPPCOUNT=DEST.FCOUNT
          ,SOUR.FFORCASTDEALAMOUNT=DEST.FESTIMATEINCOME
          ,SOUR.FACTDEALAMOUNT=DEST.FWINAMOUNT
;";
            List<SqlParam> parameter = new List<SqlParam>();

            SqlParam param = new SqlParam("@FMARACTIVITYID", KDDbType.Int32, iMARACTIVITYID);
            parameter.Add(param);
            if(iType==0)
            {
                param = new SqlParam("@FID", KDDbType.String, sOppIDs);
                parameter.Add(param);
            }
           
            // The placeholders are replaced by literal values in the text, which then carries them
            // alongside the parameter list. Example: iMARACTIVITYID 5, sOppIDs "7,8" and iType 0
            // give WHERE P.FMARACTIVITYID=5 AND P.FID NOT IN (7,8).
            sql= sql.Replace("@FMARACTIVITYID", iMARACTIVITYID.ToString()).Replace("@FID", sOppIDs);
            //不等于ORACLE则去掉分号
            if (ctx.DatabaseType != DatabaseType.Oracle)
            {
                // Removes every semicolon, which here is only the MERGE terminator; the Oracle
                // text keeps it.
                sql = sql.Replace(";", "");
            }
             

            SqlObject obj = new SqlObject(sql, parameter);
            return obj;
        }

        /// <summary>
        /// 回写微营销
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="sOppIDs">商机ID列表（逗号分隔）</param>
        /// <param name="iWXMARKETINGID">微营销ID</param>
        /// <param name="iType">类型0：商机列表删除或者失效 1 商机保存或者删除</param>
        public static SqlObject GetWriteBackWXMarketingCommonSql(Context ctx, string sOppIDs, int iWXMARKETINGID,  int iType)
        {
            // Produces the same statement as the activity write-back, using GetSqlObject with the
            // WeChat marketing table and link column.
            return GetSqlObject(ctx, sOppIDs, iWXMARKETINGID, iType, "T_CRM_WeiXinMarketing", "FWEIXINMARKETINGID");
        }

        /// <summary>
        /// {0} is the target table, {1} the optional exclusion clause and {2} the link column. The
        /// link column serves both as the source alias and as the filter on T_CRM_OPPORTUNITY, and
        /// the target row is matched by its FID.
        /// </summary>
        private static SqlObject GetSqlObject(Context ctx, string sOppIDs, int iSourID,  int iType, string SourTableName,string SourIDName)
        {
            //优化后的公共SQL
            string sql =string.Format(@"/*dialect*/
MERGE INTO {0} SOUR USING
(
	SELECT 
    @SourID AS {2}
    ,COUNT(P.FID) AS FCOUNT
    ,SUM(FESTIMATEINCOME) AS FESTIMATEINCOME
    ,SUM(FWINAMOUNT) AS FWINAMOUNT
    FROM T_CRM_OPPORTUNITY P
	WHERE P.{2}=@SourID {1}
)DEST ON (DEST.{2}=SOUR.FID)
WHEN MATCHED THEN 
UPDATE SET SOUR.FPOTENTIALOPPCOUNT=DEST.FCOUNT
          ,SOUR.FFORCASTDEALAMOUNT=DEST.FESTIMATEINCOME
          ,SOUR.FACTDEALAMOUNT=DEST.FWINAMOUNT
;", SourTableName,iType == 0 ? " AND P.FID NOT IN (@FID) " : "", SourIDName);
            List<SqlParam> parameter = new List<SqlParam>();

            SqlParam param = new SqlParam("@SourID", KDDbType.Int32, iSourID);
            parameter.Add(param);
            if (iType == 0)
            {
                param = new SqlParam("@FID", KDDbType.String, sOppIDs);
                parameter.Add(param);
            }
             // Uses the same literal substitution as the activity method, replacing @SourID first
             // and then @FID with the ID list.
             sql= sql.Replace("@SourID", iSourID.ToString()).Replace("@FID", sOppIDs) ;
            if(ctx.DatabaseType!= DatabaseType.Oracle)
            {
                sql= sql.Replace(";", "");
            }

            SqlObject obj = new SqlObject(sql, parameter);
            return obj;
        }




    }
}
