/*
 * After a sales contract audit runs its transaction, marks each audited contract's customer as
 * trading in T_BD_CUSTOMER when the loaded customer is not yet flagged. OnPreparePropertys adds
 * FCUSTID to the loaded fields so that EndOperationTransaction finds the customer object on each
 * entity. The updates are collected and run as one batch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.Contract
{
    /// <summary>
    /// 销售合同 审核操作服务端插件
    /// </summary>
    [Description("销售合同 审核操作服务端插件")]
    public class Audit : AbstractOperationServicePlugIn
    {

        /// <summary>
        /// 准备操作需要加载的字段
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Requests the customer field on each contract, since the end pass reads FCUSTID and
            // the customer's IsTrade flag.
            e.FieldKeys.Add("FCUSTID");
            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 审核单据
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            List<SqlObject> lstSQl = new List<SqlObject>();
            foreach (DynamicObject o in e.DataEntitys)
            {
                var mainObj = o["FCUSTID"] as DynamicObject;
                // A contract without a customer builds no update.
                if (mainObj == null)
                {
                    continue;
                }
                string custid = Convert.ToString(mainObj["Id"]);
                // Convert.ToBoolean turns a null IsTrade into false, so such a customer is updated
                // too.
                bool isTrade = Convert.ToBoolean(mainObj["IsTrade"]);
                if (!isTrade)
                {
                    List<SqlParam> lstPara = new List<SqlParam>();
                    lstPara.Add(new SqlParam("@FCUSTID", KDDbType.String, custid));
                    // Several contracts for one customer each add the same UPDATE, and every one
                    // writes the same value.
                    SqlObject sql = new SqlObject("UPDATE T_BD_CUSTOMER SET FISTRADE = '1' WHERE FCUSTID=@FCUSTID", lstPara);
                    lstSQl.Add(sql);
                }
            }
            if (lstSQl.Count > 0)
            {
                DBUtils.ExecuteBatch(this.Context, lstSQl);
            }
        }

    }
}
