/*
 * Serves as the base for server-side validators. Validate records the form name, the operation
 * number and its name in the user's locale, the validation context, the entities and the Context
 * into properties, which subclasses read after calling base.Validate. Helper methods find an
 * entity's root data object and its Id, add one error per entity naming the offending fields, and
 * turn lists of bill status, cancel status or MO entry status values into lists of localized
 * labels.
 */
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using System.Linq;

using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Resource;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.Core.MFG.EnumConst.Enums;
using Kingdee.BOS;
using Kingdee.BOS.Orm;

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.Contract
{
    /// <summary>
    /// 服务端校验器基类，获取基类一些常用的属性以及方法
    /// </summary>
    public abstract class AbstractServiceValidator : Kingdee.BOS.Core.Validation.AbstractValidator
    {
        /// <summary>
        /// 单据标识
        /// </summary>
        protected string BillName { get; set; }

        /// <summary>
        /// 操作名称
        /// </summary>
        protected string OperationName { get; set; }

        /// <summary>
        /// 操作标识
        /// </summary>
        protected string OperationNumber { get; set; }

        /// <summary>
        /// 操作选项
        /// </summary>
        public OperateOption Option { get; set; }

        /// <summary>
        /// 获取单据主键ID
        /// </summary>
        /// <typeparam name="T">主键类型</typeparam>
        /// <param name="dataEntity">单据数据包</param>
        /// <param name="defValue">默认值</param>
        /// <returns>主键值</returns>
        public virtual T GetPkValue<T>(ExtendedDataEntity dataEntity, T defValue)
        {
            // Works from the root object rather than the row, so an entry row yields its bill's
            // Id. When the walk ends on a parent that is not a DynamicObject, the root is null and
            // defValue is returned.
            DynamicObject dynamicObject = GetBillDataObject(dataEntity);

            if (dynamicObject == null)
            {
                return defValue;
            }

            return DataEntityExtend.GetDynamicObjectItemValue<T>(dynamicObject, "Id", defValue);
        }

        /// <summary>
        /// 获取单据数据实体
        /// </summary>
        /// <param name="dataEntity">单据数据包</param>
        /// <returns>单据数据实体</returns>
        public virtual Kingdee.BOS.Orm.DataEntity.DynamicObject GetBillDataObject(Kingdee.BOS.Core.ExtendedDataEntity dataEntity)
        {
            Kingdee.BOS.Orm.DataEntity.DynamicObject dynamicObject = dataEntity.DataEntity;

            // Climbs Parent links until an object has none. A parent that is not a DynamicObject
            // turns the variable to null and stops the walk, so the method then returns null.
            while (dynamicObject.Parent != null)
            {
                dynamicObject = dynamicObject.Parent as Kingdee.BOS.Orm.DataEntity.DynamicObject;

                if (dynamicObject == null)
                {
                    break;
                }
            }

            return dynamicObject;
        }

        /// <summary>
        /// 校验执行上下文
        /// </summary>
        protected Kingdee.BOS.Core.Validation.ValidateContext vContext
        {
            // Set only by Validate, so it is null in a subclass that reads it before calling
            // base.Validate.
            get;
            set;
        }

        /// <summary>
        /// 校验数据包集合
        /// </summary>
        protected Kingdee.BOS.Core.ExtendedDataEntity[] curDataEntities
        {
            // Holds the array passed to the most recent Validate call.
            get;
            set;
        }

        /// <summary>
        /// 上下文
        /// </summary>
        protected Kingdee.BOS.Context Ctx
        {
            // The same Context that was passed to Validate.
            get;
            set;
        }

        public override void Validate(Kingdee.BOS.Core.ExtendedDataEntity[] dataEntities, Kingdee.BOS.Core.Validation.ValidateContext validateContext, Kingdee.BOS.Context ctx)
        {
            // Both names come from the form in validateContext.BusinessInfo; the operation is
            // looked up by the number this validation runs for.
            this.BillName = (validateContext.BusinessInfo.GetForm() as Element).Name;
            Kingdee.BOS.Core.Metadata.FormElement.FormOperation operation = validateContext.BusinessInfo.GetForm().GetOperation(validateContext.OperationNumber);
            this.OperationNumber = validateContext.OperationNumber;
            // OperationName holds one text per locale, and the one for the user's LCID is chosen
            // here.
            this.OperationName = operation.OperationName[(int)ctx.UserLocale.LCID];
            this.vContext = validateContext;
            this.curDataEntities = dataEntities;
            this.Ctx = ctx;

        }

        /// <summary>
        /// 新增错误信息，子类可能会用到
        /// </summary>
        /// <param name="validateContext">当前业务BizInfo</param>
        /// <param name="getErrorMsg">获取错误信息的Func</param>
        public void AddErrorInfo(Kingdee.BOS.Core.Validation.ValidateContext validateContext, IEnumerable<ExtendedDataEntity> dataInfo, List<string> lstErrorKey, Func<ExtendedDataEntity, string> getErrorMsg)
        {
            // Nothing is added when there are no entities or no error keys.
            if (dataInfo == null || dataInfo.Count() <= 0 || lstErrorKey == null || lstErrorKey.Count() <= 0)
            {
                return;
            }
            foreach (var item in dataInfo)
            {
                string splitSymbol = ",";
                var lstFields = validateContext.BusinessInfo.GetFieldList();
                // Matches every form field whose Key equals one of lstErrorKey, ignoring case, and
                // joins their display names with commas in field-list order. For example, keys
                // fcustid and FDATE match fields keyed FCustId and FDate. A key that matches no
                // field adds nothing, and the same text is computed again for each entity.
                string errorFieldName = string.Join(splitSymbol, lstFields
                    .Where(w => lstErrorKey.Where(k => k.ToUpperInvariant() == w.Key.ToUpperInvariant()).FirstOrDefault() != null)
                    .Select(w => w.Name));
                // The caller supplies the message per entity, so each entity can carry its own
                // text.
                var errorMsg = getErrorMsg.Invoke(item);
                // The error lists every key, the entity's id read as a long (0 when absent), its
                // entity and row index, and the full name of AbstractServiceValidator.
                // GetCurrentMethod reports the type that declares AddErrorInfo even when a
                // subclass calls it.
                validateContext.AddError(item, new Kingdee.BOS.Core.Validation.ValidationErrorInfo(string.Join(",", lstErrorKey),
                            item.DataEntity.GetDynamicObjectItemValue<long>("id", 0).ToString(), item.DataEntityIndex, item.RowIndex,
                            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName, errorMsg, errorFieldName));
            }
        }

        /// <summary>
        /// 单据状态枚举转字符
        /// </summary>
        /// <param name="billStatus">单据状态集合</param>
        /// <returns>单据状态字符</returns>
        protected List<string> GetBillStatusMsg(List<BOSEnums.Enu_BillStatus> billStatus)
        {
            // Labels follow the fixed order Z, A, B, C, D whatever the input order. A repeated
            // value gives one label, values outside these five give none, and a null list gives an
            // empty list.
            List<string> billStatusMsg = new List<string>();

            if (billStatus != null)
            {
                if (billStatus.Contains(BOSEnums.Enu_BillStatus.Z))
                {
                    billStatusMsg.Add(ResManager.LoadKDString("暂存", "004075030003769", SubSystemType.SCM));
                }

                if (billStatus.Contains(BOSEnums.Enu_BillStatus.A))
                {
                    billStatusMsg.Add(ResManager.LoadKDString("创建", "004075030003772", SubSystemType.SCM));
                }

                if (billStatus.Contains(BOSEnums.Enu_BillStatus.B))
                {
                    billStatusMsg.Add(ResManager.LoadKDString("审核中", "004075030003775", SubSystemType.SCM));
                }

                if (billStatus.Contains(BOSEnums.Enu_BillStatus.C))
                {
                    billStatusMsg.Add(ResManager.LoadKDString("审核", "004075030003778", SubSystemType.SCM));
                }

                if (billStatus.Contains(BOSEnums.Enu_BillStatus.D))
                {
                    billStatusMsg.Add(ResManager.LoadKDString("重新审核", "004075030003781", SubSystemType.SCM));
                }
            }

            return billStatusMsg;
        }

        /// <summary>
        /// 单据作废状态枚举转字符
        /// </summary>
        /// <param name="billCancelStatus">单据作废状态集合</param>
        /// <returns>单据作废状态字符</returns>
        protected List<string> GetBillCancelStatusMsg(List<BOSEnums.Enu_CancelStatus> billCancelStatus)
        {
            // Checks A, then B; a null list, or one holding neither value, yields an empty list.
            List<string> billCancelStatusMsg = new List<string>();

            if (billCancelStatus != null)
            {
                if (billCancelStatus.Contains(BOSEnums.Enu_CancelStatus.A))
                {
                    billCancelStatusMsg.Add(ResManager.LoadKDString("未作废", "004075030003784", SubSystemType.SCM));
                }

                if (billCancelStatus.Contains(BOSEnums.Enu_CancelStatus.B))
                {
                    billCancelStatusMsg.Add(ResManager.LoadKDString("已作废", "004075030003787", SubSystemType.SCM));
                }
            }

            return billCancelStatusMsg;
        }

        /// <summary>
        /// MO方案所在实体的状态枚举转字符串
        /// </summary>
        /// <param name="moEntityStatus">MO方案所在实体的状态枚举集合</param>
        /// <returns>MO方案所在实体的状态字符串</returns>
        protected List<string> GetMoEntityStatusMsg(List<Enu_MOREQ_Status> moEntityStatus)
        {
            // Checks six statuses in the fixed order PLANNED, PLANCONFIRMED, RELEASED, STARTED,
            // CLOSED, FINISHED. Any other value is ignored, and null gives an empty list.
            List<string> moEntityStatusMsg = new List<string>();

            if (moEntityStatus != null)
            {
                if (moEntityStatus.Contains(Enu_MOREQ_Status.PLANNED))
                {
                    moEntityStatusMsg.Add(ResManager.LoadKDString("计划", "004075030003790", SubSystemType.SCM));
                }

                if (moEntityStatus.Contains(Enu_MOREQ_Status.PLANCONFIRMED))
                {
                    moEntityStatusMsg.Add(ResManager.LoadKDString("计划确认", "004075030003793", SubSystemType.SCM));
                }

                if (moEntityStatus.Contains(Enu_MOREQ_Status.RELEASED))
                {
                    moEntityStatusMsg.Add(ResManager.LoadKDString("下达", "004075030003796", SubSystemType.SCM));
                }

                if (moEntityStatus.Contains(Enu_MOREQ_Status.STARTED))
                {
                    moEntityStatusMsg.Add(ResManager.LoadKDString("开工", "004075030003799", SubSystemType.SCM));
                }

                if (moEntityStatus.Contains(Enu_MOREQ_Status.CLOSED))
                {
                    moEntityStatusMsg.Add(ResManager.LoadKDString("结案", "004075030003802", SubSystemType.SCM));
                }

                if (moEntityStatus.Contains(Enu_MOREQ_Status.FINISHED))
                {
                    moEntityStatusMsg.Add(ResManager.LoadKDString("完工", "004075030003805", SubSystemType.SCM));
                }
            }

            return moEntityStatusMsg;
        }
    }
}
