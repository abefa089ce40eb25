/*
 * After a sales contract change order is audited, this plug-in applies the change to its
 * underlying contract, but only when the sales organization's ContractChangeEffectiveAfterAudit
 * parameter is on. EndOperationTransaction reloads each change order and its contract. It has
 * ContractChangeHandler copy the changed values onto a copy of the contract, recomputes the close
 * status, and saves the contract through the save service with this operation's Option. Only after
 * a successful save does it copy the change order's attachments to the contract, mark the change
 * order active by direct SQL, store an order version, and rebuild credit data when credit control
 * is on. The contract's entry ids are captured before the save, so the credit rebuild can see the
 * rows that existed before the change.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.BD.Contracts.SCM;
using Kingdee.K3.Core.SCM.PUR;
using Kingdee.K3.CRM.Core;
using Kingdee.K3.CRM.Entity;
using Kingdee.K3.CRM.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;


namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.XContract
{
	/// <summary>
	/// 审核插件
	/// </summary>
	[Description("销售合同变更单审核服务插件")]
	public class Audit : AbstractContractXOprerationServicePlugIn
	{

        #region 预置属性

        /// <summary>
        /// 预置属性
        /// </summary>
        /// <param name="e">预置属性参数</param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Requests the sales organization, PKIDX and bill number fields so they are loaded on
            // the audited entities. EndOperationTransaction reads the sales organization id and
            // the bill number straight from each entity.
            e.FieldKeys.Add("FSALEORGID");
            e.FieldKeys.Add("FPKIDX");
            e.FieldKeys.Add("FBILLNO");
        }
        #endregion

        #region 事物提交后处理事件
        /// <summary>
        /// Runs once the audit transaction has ended and handles each audited change order in turn.
        /// If a contract save fails, a KDInteractionException is thrown, which also stops every
        /// later change order in the same batch.
        /// </summary>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // A null or empty batch has nothing to apply.
            if (e.DataEntitys == null || !e.DataEntitys.Any())
            {
                return;
            }
            // These variables are declared outside the loop, so each iteration overwrites them.
            // para_IsUseTaxCombination keeps an earlier iteration's value whenever its parameter
            // read returns null.
            long id = 0;
            long saleOrgId = 0;//销售组织ID
            long salOrderId = 0;//销售订单ID
            string billNo = "";//单据编号
            bool para_IsUseTaxCombination = false;//是否启用税组合参数
            bool para_IsUseEffectTime = false;

            #region 查询税组合参数
            ISystemParameterService systemParameterService = Kingdee.BOS.App.ServiceHelper.GetService<ISystemParameterService>();

            #endregion

            // Maps a contract id (the change order's PKIDX) to that contract's entry ids as they
            // were read before the contract was saved.
            Dictionary<long, List<long>> oldEntryIdsByContract = new Dictionary<long, List<long>>();
            foreach (DynamicObject item in e.DataEntitys)
            {
                billNo = Convert.ToString(item["BillNo"]);
                saleOrgId = Convert.ToInt64(item["FSALEORGID_ID"]);
                // The parameter is read per sales organization, so in one batch some change orders
                // may take effect while others are left untouched.
                object para_IsSynOrder = systemParameterService.GetParamter(this.Context, saleOrgId, 0L,
                    "SAL_SystemParameter", "ContractChangeEffectiveAfterAudit", 0L);
                // A null parameter counts as false, and the whole apply path is then skipped for
                // this change order.
                para_IsUseEffectTime = para_IsSynOrder != null && Convert.ToBoolean(para_IsSynOrder);
                if (para_IsUseEffectTime)
                {
                    // The tax-mix parameter is read with -1 for both the organization and the
                    // account book. It is then handed to the change handler before the handler
                    // copies values.
                    object o_para_IsUseTaxCombination = systemParameterService.GetParamter(this.Context, -1, -1,
                        "EnalbeTaxMixSystemParameter", "ENABLEDTAXMIX", 0L);
                    if (o_para_IsUseTaxCombination != null)
                    {
                        para_IsUseTaxCombination = Convert.ToBoolean(o_para_IsUseTaxCombination);
                    }

                    id = Convert.ToInt64(item["Id"]);
                    // The change order is reloaded in full by id, because the audited entities
                    // carry only the fields added in OnPreparePropertys, and the handler needs the
                    // whole object, including its entry rows.
                    FormMetadata changeMeta = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "CRM_XContract");
                    DynamicObject[] changeOrders = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>().Load(this.Context, new object[] { id }, changeMeta.BusinessInfo.GetDynamicObjectType());
                    // If the change order cannot be loaded, or its contract cannot be loaded, it is
                    // skipped silently.
                    if (changeOrders != null && changeOrders.Any())
                    {
                        // The change order's PKIDX is the id of the contract it changes. It is
                        // used below to load that contract with the CRM_Contract metadata.
                        salOrderId = Convert.ToInt64(changeOrders[0]["PKIDX"]);
                        if (!oldEntryIdsByContract.ContainsKey(salOrderId))
                        {
                            // Entry ids are read before the contract is saved, so credit data can
                            // later be rebuilt against the rows the contract had before the
                            // change. The key check above reads them only the first time a
                            // contract id appears in this batch. A later change to the same
                            // contract reuses that first, pre-change snapshot.
                            List<long> entryids = GetOldContractEntryIdsByBillId(this.Context, salOrderId);
                            oldEntryIdsByContract.Add(salOrderId, entryids);
                        }

                        // A new handler is built for each change order, so no handler state
                        // carries over between iterations.
                        ContractChangeHandler changeHandler = new ContractChangeHandler(this.Context);
                        FormMetadata contractMeta = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "CRM_Contract");
                        changeHandler.orderBusinessInfo = contractMeta.BusinessInfo;
                        // Loads the contract as it is now stored, before any change is applied. If
                        // nothing comes back, this change order is skipped without a message.
                        DynamicObject[] orderinfo = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>().Load(this.Context, new object[] { salOrderId }, contractMeta.BusinessInfo.GetDynamicObjectType());
                        if (orderinfo != null && orderinfo.Any())
                        {
                            // Fields listed here are excluded from being written back from the
                            // change order onto the contract.
                            changeHandler.LstNotFields = GetTakeEffectNotWriteBackFields(changeMeta);
                            // The handler works on a copy of the loaded contract. BaseOrderData is
                            // that copy, and it is the object modified, closed or opened, and
                            // saved below.
                            changeHandler.BaseOrderData = ObjectUtils.CreateCopy(orderinfo[0]) as DynamicObject;
                            changeHandler.changeOrderData = changeOrders[0];
                            changeHandler.para_IsUseTaxCombination = para_IsUseTaxCombination;
                            // The handler's business info, data, excluded fields and tax flag are
                            // all assigned before these three calls. The values are copied from
                            // the change order before the change flag is updated.
                            changeHandler.SetCommonVarValue();
                            changeHandler.SetNewDataFromOriginalData(changeHandler.BaseOrderData, changeHandler.changeOrderData, true, changeHandler.LstNotFields);
                            changeHandler.UpdateChangeFlagToChangedWhenActive(changeHandler.BaseOrderData);

                            long specialAppoveUserId = 0;
                            // The save at the call below receives this.Option, so these two
                            // variables go with the contract save. The special approve user id is
                            // always 0 here.
                            this.Option.SetVariableValue("IsOrderChange", true);
                            this.Option.SetVariableValue("SpecialApproveUserId", specialAppoveUserId);

                            //更新change标记
                            DynamicObjectCollection orderEntryData = changeHandler.BaseOrderData["FCRMContractEntry"] as DynamicObjectCollection;
                            // Every contract entry is marked Changed, whether or not its own
                            // values differ after the copy.
                            if (orderEntryData != null)
                            {
                                foreach (DynamicObject obj in orderEntryData)
                                {
                                    obj["ChangeFlag"] = PurchaseOrderChangeFlagEnum.ChangeFlag.Changed;
                                }
                            }
                            ISaveService saveService = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();
                            // Close status is recomputed from the contract after the change values
                            // were applied and before the save, so the saved contract holds the
                            // new status.
                            SetCloseStatusByBaseData(changeHandler.BaseOrderData);
                            var result = saveService.Save(this.Context, changeHandler.orderBusinessInfo, new DynamicObject[] { changeHandler.BaseOrderData }, this.Option);

                            // If the save result carries both an interaction context and a
                            // sponsor, that interaction is passed on unchanged. Otherwise one
                            // message is built from a header, each validation error and each
                            // operation result message, with every part ending in CRLF.
                            if (!result.IsSuccess)
                            {
                                var interactionResult = (IInteractionResult)result;
                                KDInteractionException kDInteractionException;
                                if (interactionResult.InteractionContext != null && interactionResult.Sponsor != null)
                                {
                                    kDInteractionException = new KDInteractionException(interactionResult.InteractionContext.Option, interactionResult.Sponsor);
                                    kDInteractionException.InteractionContext.Context = interactionResult.InteractionContext.Context;
                                    kDInteractionException.InteractionContext.InteractionFormId = interactionResult.InteractionContext.InteractionFormId;
                                    kDInteractionException.InteractionContext.FormShowParameter = interactionResult.InteractionContext.FormShowParameter;
                                    kDInteractionException.InteractionContext.IsInteractive = interactionResult.InteractionContext.IsInteractive;
                                    kDInteractionException.InteractionContext.SimpleMessage = interactionResult.InteractionContext.SimpleMessage;

                                }
                                else
                                {
                                    kDInteractionException = new KDInteractionException("");
                                    kDInteractionException.InteractionContext.SimpleMessage = ResManager.LoadKDString("销售合同变更失败。失败原因：", "006020030001715", SubSystemType.CRM) + "\r\n";
                                    StringBuilder sb = new StringBuilder();
                                    foreach (var v in result.ValidationErrors)
                                    {
                                        sb.Append(v.Message);
                                        sb.Append("\r\n");
                                    }
                                    if (result.OperateResult.Count > 0)
                                    {
                                        for (int i = 0; i < result.OperateResult.Count; i++)
                                        {
                                            sb.Append(result.OperateResult[i].Message);
                                            sb.Append("\r\n");
                                        }
                                    }
                                    kDInteractionException.InteractionContext.SimpleMessage += sb.ToString();

                                }
                                // Throwing here skips the attachment, active-flag, version and
                                // credit steps for this change order, and no later change order is
                                // processed.
                                throw kDInteractionException;
                            }

                            //保存附件
                            DoAttachmentSave(changeHandler);

                            // Runs only after the contract save succeeded and the attachments were
                            // copied. DoAttachmentSave throws when the attachment save fails, so
                            // the change order is not marked active in that case.
                            UpdateChangeOrderActiverData(this.Context, new DynamicObject[] { changeHandler.changeOrderData });

                            //订单版本
                            DoOrderChangeVersionDataSave(changeHandler);

                            bool para_IsUseCreditCtl = false;

                            // Credit control is read as a global parameter, and a null value
                            // leaves it off.
                            object o_para_IsUseCreditCtl = systemParameterService.GetParamter(this.Context, -1, -1, "CRE_SystemParameter", "StartCreditCtl", 0L);
                            if (o_para_IsUseCreditCtl != null)
                            {
                                para_IsUseCreditCtl = Convert.ToBoolean(o_para_IsUseCreditCtl);
                            }
                            ISCMCREServiceForBD scmCREService = Kingdee.K3.BD.Contracts.ServiceFactory.GetService<ISCMCREServiceForBD>(Context);
                            if (para_IsUseCreditCtl)
                            {
                                List<long> oldEntryIds = new List<long>();
                                // Uses the pre-change entry ids captured before the save, so credit
                                // can be rebuilt for rows the change removed as well as rows it
                                // added.
                                oldEntryIdsByContract.TryGetValue(salOrderId, out oldEntryIds);
                                // The lookup always finds an entry here, because the dictionary
                                // was filled for this contract id earlier in the same iteration.
                                // TryGetValue replaces the empty list created above.
                                scmCREService.ReBuildCreditDataByBill(Context, "CRM_Contract", salOrderId, oldEntryIds);
                            }

                            //拼接操作成功消息
                            if (this.OperationResult.IsSuccess && result.IsSuccess)
                            {
                                // One success message is added for each change order that was
                                // applied, and only when both the overall operation and the
                                // contract save succeeded.
                                OperateResult successMsg = new OperateResult()
                                {
                                    Message = string.Format(ResManager.LoadKDString("单据编号为【{0}】的销售合同变更单，生效成功！", "006020030001716", SubSystemType.CRM), billNo)
                                };
                                this.OperationResult.OperateResult.Add(successMsg);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region 设置关闭状态
        /// <summary>
        /// 设置关闭状态
        /// <param name="baseContractData">审核前的商务合同</param>
        /// </summary>
        private void SetCloseStatusByBaseData(DynamicObject baseContractData)
        {
            // Entry-type contracts (FHAVEENTRY true) re-evaluate each row's MrpCloseStatus, and
            // the header is closed only when every row ends as B. Other contracts are closed when
            // the first finance row's received amount covers a non-zero contract amount.
            DynamicObjectCollection orderEntries = baseContractData["FCRMContractEntry"] as DynamicObjectCollection;
            bool isSaleType = Convert.ToBoolean(baseContractData["FHAVEENTRY"]);
            var entrysCount = orderEntries.Count();
            int closingCount = 0;

            string curStatus = string.Empty;
            bool curQtyEffective = false;
            if (isSaleType)
            {
                for (int k = 0; k < entrysCount; k++)
                {
                    //当前行状态是已关闭状态，判断数量是否修改为有效值，如果修改为有效值，则取消当前行关闭
                    curStatus = Convert.ToString(orderEntries[k]["MrpCloseStatus"]);
                    decimal qty = Convert.ToDecimal(orderEntries[k]["Qty"]);
                    decimal curClosedQty = Convert.ToDecimal(orderEntries[k]["SaleQty"]);
                    bool isEffectQty = false;
                    // A row is effective when Qty is positive and no greater than SaleQty. For
                    // example, Qty 10 with SaleQty 10 is effective, Qty 10 with SaleQty 8 is not,
                    // and Qty 0 is never effective.
                    isEffectQty = qty > 0 && qty <= curClosedQty;
                    //已执行数量有效
                    if (StringUtils.EqualsIgnoreCase(curStatus, "A"))
                    {
                        if (isEffectQty == true)
                        {
                            //说明当前行满足关闭条件，改为关闭
                            orderEntries[k]["MrpCloseStatus"] = "B";
                        }
                    }

                    // curStatus still holds the value read before the A branch, so a row closed
                    // just above is not reopened in the same pass.
                    if (StringUtils.EqualsIgnoreCase(curStatus, "B"))
                    {
                        if (isEffectQty == false)
                        {
                            //说明当前已关闭改打开
                            orderEntries[k]["MrpCloseStatus"] = "A";
                        }
                    }


                    // The count uses each row's status after both checks. Rows whose status is
                    // neither A nor B are not counted, which keeps the header open.
                    if (StringUtils.EqualsIgnoreCase(orderEntries[k]["MrpCloseStatus"] as string, "B"))
                    {
                        closingCount++;
                    }
                }
            }
            else
            {
                // Only the first finance row is used. For example, an amount of 1000 with 1000
                // received closes the contract, 1000 with 900 received leaves it open, and an
                // amount of 0 always leaves it open.
                DynamicObjectCollection contractFIN = baseContractData["CRM_ContractFIN"] as DynamicObjectCollection;
                if (contractFIN != null && contractFIN.Count > 0)
                {
                    DynamicObject receiveData = contractFIN[0];
                    decimal contractMacAmount = Convert.ToDecimal(receiveData["FCONTRACTAMOUNT"]);
                    decimal receiveAmount = Convert.ToDecimal(receiveData["ReceiveAmount"]);
                    if (contractMacAmount != 0 && (contractMacAmount - receiveAmount) <= 0)
                    {
                        curQtyEffective = true;
                    }
                    else
                    {
                        curQtyEffective = false;
                    }

                }
            }
            //销售合同行数等于已关闭行数，或如果合同金额有效值等于商务合同金额减已收款金额

            if ((entrysCount > 0 && entrysCount == closingCount) || curQtyEffective)
            {
                // For non-entry contracts closingCount stays 0, so only curQtyEffective can close
                // them. A contract with no entry rows is never closed by the row count.
                ITimeService timeService = Kingdee.BOS.Contracts.ServiceFactory.GetTimeService(this.Context);
                baseContractData["FCloseStatus"] = "B";
                baseContractData["FCloserId_Id"] = this.Context.UserId;
                baseContractData["FCloseDate"] = timeService.GetSystemDateTime(this.Context);
            }
            else
            {
                // Reopening also clears the closer and the close date, so no earlier close data
                // stays on the saved contract.
                baseContractData["FCloseStatus"] = "A";
                baseContractData["FCloserId_Id"] = 0;
                baseContractData["FCloseDate"] = null;
            }
        }
        #endregion

        #region 获得变更前的合同表体的主键集合
        /// <summary>
        /// 获得变更前
        ///的合同表体的主键集合
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billId"></param>
        /// <returns></returns>
        private List<long> GetOldContractEntryIdsByBillId(Context ctx, long billId)
        {
            // A bill id of 0 returns an empty list without querying. Otherwise the contract's
            // entry ids are read from the entry table, and any duplicates are dropped.
            List<long> lstOutput = new List<long>();
            if (billId == 0)
            {
                return lstOutput;
            }

            string sql = @"SELECT FENTRYID FROM T_CRM_CONTRACTENTRY T1
            WHERE T1.FID = @BillId ";
            SqlParam param = new SqlParam("@BillId", KDDbType.Int64, billId);
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, param))
            {
                while (reader.Read())
                {
                    long entryId = DBReaderUtils.GetValue<long>(reader, "FENTRYID");
                    if (!lstOutput.Contains(entryId))
                    {
                        lstOutput.Add(entryId);
                    }
                }
            }

            return lstOutput;
        }
        #endregion

        #region 保存附件
        /// <summary>
        /// 执行保存逻辑
        /// </summary>
        private void DoAttachmentSave(ContractChangeHandler changeHandler)
        {
            // Attachments are found by the change order's form id and id. Each one is re-pointed
            // to the contract and saved as a new attachment record, except those for which
            // IsCarryAttachment finds a matching record.
            string chageBillType = changeHandler.changeOrderData["FFormId"] as string;
            long changeInterId = Convert.ToInt64(changeHandler.changeOrderData["Id"]);

            FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(Context, "BOS_Attachment");
            BusinessInfo businessInfo = formMetadata.BusinessInfo;
            List<object> pkids = new List<object>();

            string sql = @"SELECT FId FROM T_BAS_Attachment T1
            	WHERE T1.FBILLTYPE = @BILLTYPE and T1.FINTERID=@InterId";
            SqlParam param1 = new SqlParam("@BILLTYPE", KDDbType.String, chageBillType);
            SqlParam param2 = new SqlParam("@InterId", KDDbType.String, changeInterId);
            List<SqlParam> paramsbox = new List<SqlParam>();
            paramsbox.Add(param1);
            paramsbox.Add(param2);
            using (IDataReader reader = DBUtils.ExecuteReader(Context, sql, paramsbox))
            {
                while (reader.Read())
                {
                    var attachmentId = DBReaderUtils.GetValue<long>(reader, "FId");
                    pkids.Add(attachmentId);
                }
            }
            // A change order without attachments leaves nothing to copy.
            if (pkids.Count() == 0)
            {
                //如果没有附件，直接返回。
                return;
            }
            // 实体
            DynamicObject[] baseAttObjs = BusinessDataServiceHelper.Load(Context, pkids.ToArray(), businessInfo.GetDynamicObjectType());

            string baseBillType = changeHandler.BaseOrderData["FFormId"] as string;
            long baseInterId = Convert.ToInt64(changeHandler.BaseOrderData["Id"]);

            DynamicObjectCollection changeEntryCol = changeHandler.changeOrderData["FCRMContractEntry"] as DynamicObjectCollection;
            DynamicObjectCollection baseEntryCol = changeHandler.BaseOrderData["FCRMContractEntry"] as DynamicObjectCollection;

            DynamicObjectCollection newBaseAttObjs = new DynamicObjectCollection(businessInfo.GetDynamicObjectType());
            foreach (DynamicObject item in baseAttObjs)
            {
                //判断附件是否应该带过去
                if (IsCarryAttachment(item, baseBillType)) { continue; }
                // The bill type and inter id are switched to the contract's. Id is reset to 0 so
                // the copy is saved as a new record.
                item["BillType"] = baseBillType;
                item["InterID"] = baseInterId;
                item["Id"] = 0;
                // An entry-level attachment points at a change-order row. It is moved to that
                // row's PKIDX, which is the contract row it changes. When PKIDX is 0, it falls
                // back to the contract row with the same RowId, and to 0 if there is no such row.
                long srcEntryId = Convert.ToInt64(item["EntryInterID"]);
                if (srcEntryId > 0)
                {
                    DynamicObject sourceEntry = changeEntryCol.Where(obj => Convert.ToInt64(obj["Id"]) == srcEntryId).FirstOrDefault();
                    item["EntryInterID"] = Convert.ToInt64(sourceEntry["PKIDX"]);
                    var ffromEntryId = Convert.ToInt64(sourceEntry["PKIDX"]);
                    if (ffromEntryId == 0)
                    {
                        DynamicObject dest = baseEntryCol.FirstOrDefault(x => ((x["RowId"] as string) == (sourceEntry["RowId"] as string)));
                        if (dest != null)
                        {
                            ffromEntryId = Convert.ToInt64(dest["Id"]);
                        }
                    }

                    item["EntryInterID"] = ffromEntryId;
                }
                // The copied values go into a fresh object of the attachment type, and that object
                // is what gets saved.
                DynamicObject newAttObj = new DynamicObject(businessInfo.GetDynamicObjectType());
                newAttObj.CopyAllPropertyValues(item);
                newBaseAttObjs.Add(newAttObj);
            }

            //如果没有待处理附件
            if (newBaseAttObjs.Count() == 0) { return; }

            // On failure a KDException tells the user to save the attachments manually. The
            // contract has already been saved at this point.
            IOperationResult opResult = BusinessDataServiceHelper.Save(Context, businessInfo, newBaseAttObjs.ToArray());
            if (opResult.IsSuccess) { return; }
            string msg = ResManager.LoadKDString("变更单所属附件变更失败！请手动保存！", "004103000037356", SubSystemType.CRM);
            throw new KDException("", msg);
        }
        private bool IsCarryAttachment(DynamicObject item, string baseBillType)
        {
            // Returns true when any attachment under the contract's bill type has the same name,
            // size and create time as this one. The query does not filter by inter id, so a match
            // on any bill of that type counts. A null item returns false.
            if (item != null)
            {
                string curName = Convert.ToString(item["AttachmentName"]);
                string curSize = Convert.ToString(item["AttachmentSize"]);
                DateTime curTime = Convert.ToDateTime(item["CreateTime"]);
                List<long> pkids = new List<long>();
                string sql = @"SELECT FID FROM T_BAS_Attachment T1
            	WHERE T1.FBILLTYPE = @BILLTYPE and T1.FATTACHMENTNAME=@AttachmentName
                and T1.FATTACHMENTSIZE=@AttachmentSize and T1.FCREATETIME=@CreateTime";
                SqlParam param1 = new SqlParam("@BILLTYPE", KDDbType.String, baseBillType);
                SqlParam param2 = new SqlParam("@AttachmentName", KDDbType.String, curName);
                SqlParam param3 = new SqlParam("@AttachmentSize", KDDbType.String, curSize);
                SqlParam param4 = new SqlParam("@CreateTime", KDDbType.DateTime, curTime);
                List<SqlParam> paramsbox = new List<SqlParam>();
                paramsbox.Add(param1);
                paramsbox.Add(param2);
                paramsbox.Add(param3);
                paramsbox.Add(param4);
                using (IDataReader reader = DBUtils.ExecuteReader(Context, sql, paramsbox))
                {
                    while (reader.Read())
                    {
                        var attachmentId = DBReaderUtils.GetValue<long>(reader, "FID");
                        pkids.Add(attachmentId);
                    }
                }
                if (pkids.Count() > 0) { return true; }
            }
            return false;
        }
        #endregion
        #region 获得合同表体的主键集合

        private Dictionary<long, List<long>> GetOldOrderEntryIds(Context ctx, DynamicObject[] soObj)
        {
            // Batch form of the entry-id lookup. It skips bill id 0 and any bill already
            // collected, and returns each bill's distinct entry ids.
            Dictionary<long, List<long>> outPut = new Dictionary<long, List<long>>();

            foreach (DynamicObject item in soObj)
            {
                long billId = Convert.ToInt64(item["Id"]);
                if (billId == 0 || outPut.ContainsKey(billId))
                {
                    continue;
                }

                List<long> lstEntryIds = new List<long>();
                string sql = @"SELECT FENTRYID FROM T_CRM_CONTRACTENTRY T1
            	WHERE T1.FID = @BillId ";
                SqlParam param = new SqlParam("@BillId", KDDbType.Int64, billId);
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, param))
                {
                    while (reader.Read())
                    {
                        long entryId = DBReaderUtils.GetValue<long>(reader, "FENTRYID");
                        if (!lstEntryIds.Contains(entryId))
                        {
                            lstEntryIds.Add(entryId);
                        }
                    }
                }

                outPut.Add(billId, lstEntryIds);
            }

            return outPut;
        }
        #endregion

        #region 更新变更单生效数据

        /// <summary>
        /// 更新合同变更单生效数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="changeObj"></param>
        private void UpdateChangeOrderActiverData(Context ctx, DynamicObject[] changeObj)
        {
            // Sets FIsActive to 'B', the active date and the activating user for all given change
            // orders in one UPDATE. The values are formatted into the SQL text: the time uses the
            // invariant culture with a matching TO_DATE mask, and ids [1001, 1002] become IN
            // (1001,1002).
            ITimeService timeService = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>();
            List<long> billPkIds = new List<long>();
            foreach (DynamicObject changeData in changeObj)
            {
                billPkIds.Add(Convert.ToInt64(changeData["Id"]));
            }

            string sql = string.Format(@"UPDATE {0} SET FIsActive='B',FActiveDate=TO_DATE('{1}','YYYY-MM-DD HH24:MI:SS'),FActiverId={2} WHERE FID IN ({3})",
                    new object[] { "T_CRM_XCONTRACT", timeService.GetSystemDateTime(ctx).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), ctx.UserId, string.Join<long>(",", billPkIds) });
            DBUtils.Execute(ctx, sql);
        }

        #endregion

        #region  保存变更单后的订单版本列表(只有变更生效时才保存)

        /// <summary>
        /// 保存变更单后的订单版本列表
        /// </summary>
        /// <param name="changeHandler"></param>
        private void DoOrderChangeVersionDataSave(ContractChangeHandler changeHandler)
        {
            // A null handler saves no version.
            if (changeHandler == null) { return; }
            // 保存版本
            List<OrderVersion> orderVersionList = new List<OrderVersion>();
            // The active flag comes from the change order loaded earlier in memory, so it is not
            // affected by the SQL update that marked the change order active.
            string isActiver = Convert.ToString(changeHandler.changeOrderData["ISACTIVE"]);
            OrderVersion objOrderVersion = changeHandler.SetOrderVersionObjectForSave(changeHandler.orderBusinessInfo, changeHandler.BaseOrderData, isActiver);
            orderVersionList.Add(objOrderVersion);

            // Each call saves exactly one version, built from the contract as it was saved.
            ContractServiceHelper.SaveOrderChangeVersionData(Context, orderVersionList);
        }
        #endregion

        /// <summary>
        /// 获得变更单生效后，对原单不必进行写回处理的字段集合
        /// </summary>
        /// <returns></returns>
        private List<string> GetTakeEffectNotWriteBackFields(FormMetadata formMetadata)
        {
            // A non-empty list in the Option variable takes priority. Otherwise the ReLoadKeys of
            // the form operation with Id TakeEffectNotWriteBackFields are mapped to property
            // names, and keys with no matching field are skipped.
            var lstFields = this.Option.GetVariableValue<List<string>>("TakeEffectNotWriteBackFields", new List<string>());
            if (lstFields.Count > 0)
            {
                return lstFields;
            }

            // If the form has no such operation, the list of excluded fields is empty.
            var operation = formMetadata.BusinessInfo.GetForm().FormOperations.FirstOrDefault(o => o.Id == "TakeEffectNotWriteBackFields");
            var reloadFieldKeys = operation != null ? operation.ReLoadKeys : new List<string>();
            foreach (var fieldKey in reloadFieldKeys)
            {
                var field = formMetadata.BusinessInfo.GetField(fieldKey);
                if (field != null)
                {
                    lstFields.Add(field.PropertyName);
                }
            }
            return lstFields;
        }
    }
}
