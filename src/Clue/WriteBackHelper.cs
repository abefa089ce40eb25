/*
 * Builds MERGE commands that set FPOTENTIALCLUECOUNT on one campaign or WeChat marketing row to
 * the number of T_CRM_CLUE leads linked to it. Type 0 leaves out the leads in the given id text;
 * any other type counts them all. Ids are written straight into the statement text. Outside SQL
 * Server, every semicolon is removed before the SqlObject is returned.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;


namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.Clue
{
    /// <summary>
    /// DBSERVICE回写帮助类
    /// </summary>
    public class WriteBackHelper
    {
        /// <summary>
        /// 获取活动的公共Sql
        /// </summary>
        public static SqlObject GetWriteBackMarketActivityCommonSql(
            Context ctx,
            string sClueIDs,
            int iMARACTIVITYID,
            int iType
            )
        {

            // The aggregate subquery always yields exactly one row, so a campaign with no
            // remaining leads is set to 0. WHEN MATCHED means a campaign id missing from
            // T_CRM_MarketActivity changes nothing. With iMARACTIVITYID 10, iType 0 and sClueIDs
            // 5,6, the filter reads P.FMARACTIVITYID=10 AND P.FID NOT IN (5,6).
            string sql = string.Format(@"/*dialect*/
MERGE INTO T_CRM_MarketActivity SOUR USING
(
	SELECT 
    @FMARACTIVITYID AS FMARACTIVITYID
    ,COUNT(P.FID) AS FCOUNT  
    FROM T_CRM_CLUE P
	WHERE P.FMARACTIVITYID=@FMARACTIVITYID {0}
)DEST ON (DEST.FMARACTIVITYID=SOUR.FID)
WHEN MATCHED THEN 
UPDATE SET SOUR.FPOTENTIALCLUECOUNT=DEST.FCOUNT       
;", (iType == 0 ? " AND P.FID NOT IN (@FID) " : ""));

            List<SqlParam> lstPara = new List<SqlParam>();

            SqlParam sp = new SqlParam("@FMARACTIVITYID", KDDbType.Int32, iMARACTIVITYID);
            lstPara.Add(sp);

            if (iType == 0)
            {
                sp = new SqlParam("@FID", KDDbType.String, sClueIDs);
                lstPara.Add(sp);
            }

            // The placeholders become literal text, so sClueIDs has to read as a valid list inside
            // NOT IN ( ) whenever iType is 0.
            sql = sql.Replace("@FMARACTIVITYID", iMARACTIVITYID.ToString())
                .Replace("@FID", sClueIDs);
            // Only the SQL Server branch keeps the semicolon that ends the MERGE text.
            if (ctx.DatabaseType != DatabaseType.MS_SQL_Server)
            {
                sql = sql.Replace(";", "");
            }
            SqlObject cmd = new SqlObject(sql, lstPara);
            return cmd;
        }

        /// <summary>
        /// 获取微营销的公共Sql
        /// </summary>
        public static SqlObject GetWriteBackWXMarketingCommonSql(
            Context ctx,
            string sClueIDs,
            int iWEIXINMARKETINGID,
            int iType
            )
        {
            // Builds the same recount as the campaign version, but against T_CRM_WeiXinMarketing
            // and keyed by the lead's FWEIXINMARKETINGID column.
            return GetSqlObject(ctx, sClueIDs, iWEIXINMARKETINGID, iType, "T_CRM_WeiXinMarketing", "FWEIXINMARKETINGID");
        }
        
        private static SqlObject GetSqlObject(
            Context ctx,
            string sClueIDs,
            int iSourID,
            int iType,
            string sourTableName,
            string sourIDName)
        {
            // {0} is the target table, {1} the optional exclusion and {2} the lead column that
            // links to the target's FID. The subquery names its id column the same way so the ON
            // clause can match it against SOUR.FID.
            string sql = string.Format(@"/*dialect*/
MERGE {0} SOUR USING
(
	SELECT 
    @FSOURID AS {2}
    ,COUNT(P.FID) AS FCOUNT  
    FROM T_CRM_CLUE P
	WHERE P.{2}=@FSOURID {1}
)DEST ON (DEST.{2}=SOUR.FID)
WHEN MATCHED THEN  
UPDATE SET SOUR.FPOTENTIALCLUECOUNT=DEST.FCOUNT     
;", sourTableName, (iType == 0 ? " AND P.FID NOT IN (@FID) " : ""), sourIDName);

            List<SqlParam> lstPara = new List<SqlParam>();

            SqlParam sp = new SqlParam("@FSOURID", KDDbType.Int32, iSourID);
            lstPara.Add(sp);

            if (iType == 0)
            {
                sp = new SqlParam("@FID", KDDbType.String, sClueIDs);
                lstPara.Add(sp);
            }

            // The values are written into the text, as in the campaign version.
            sql = sql.Replace("@FSOURID", iSourID.ToString())
                .Replace("@FID", sClueIDs);
            if (ctx.DatabaseType != DatabaseType.MS_SQL_Server)
            {
                sql = sql.Replace(";", "");
            }
            SqlObject cmd = new SqlObject(sql, lstPara);
            return cmd;
        }
    }
}
