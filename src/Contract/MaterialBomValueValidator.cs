using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.BD.Enums;
using System;

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.Contract
{
    /// <summary>
    /// Reports an error for each row whose material has the BOM version inventory property enabled
    /// but whose BOM version field is empty. The caller sets MaterialName, BomPtyName and
    /// EntryName, which give the keys used to read each row and the entry name used in the message.
    /// base.Validate runs first so BillName can prefix that message.
    /// </summary>
    public class MaterialBomValueValidator : AbstractServiceValidator
    {
        /// <summary>
        /// 物料标识
        /// </summary>
        public string MaterialName { get; set; }

        /// <summary>
        /// BOM版本维度标识
        /// </summary>
        public string BomPtyName { get; set; }


        /// <summary>
        /// 明细单据体标识
        /// </summary>
        public string EntryName { get; set; }

        /// <summary>
        /// 初始化当前业务信息
        /// </summary>
        /// <param name="dataEntities"></param>
        /// <param name="validateContext"></param>
        /// <param name="ctx"></param>
        public override void Validate(Kingdee.BOS.Core.ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            //检查主单是否有输入数据
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                // Returns before base.Validate, so with no rows the inherited properties stay
                // unset.
                return;
            }

            base.Validate(dataEntities, validateContext, ctx);

            // The placeholders take the entry name, the row's Seq, the material Number and the
            // material Name, in that order.
            string sErrorFmt = ResManager.LoadKDString("{0}第{1}行物料【{2}】【{3}】的BOM版本维度不能为空", "004075000019807", SubSystemType.SCM);

            if (!String.IsNullOrWhiteSpace(BillName))
            {
                // A blank bill name leaves the format without a prefix.
                sErrorFmt = BillName + sErrorFmt;
            }


            DynamicObject materialObj;
            bool bIsEnableBomPtyAndAffectPrice;
            DynamicObject bomPtyObj;
            string sError;
            ValidationErrorInfo errorInfo;
            foreach (Kingdee.BOS.Core.ExtendedDataEntity dataEntity in dataEntities)
            {

                materialObj = dataEntity[MaterialName] as DynamicObject;
                // The helper returns false for a null material, so a row without a material is
                // never checked, both through this flag and through the null test below.
                bIsEnableBomPtyAndAffectPrice = CheckMaterialIsEnableBomAndAffactPrice(materialObj);

                if (materialObj != null)
                {
                    if (bIsEnableBomPtyAndAffectPrice)
                    {

                        //检查是否需要提示BOM版本不能为空

                        bomPtyObj = dataEntity[BomPtyName] as DynamicObject;

                        if (bomPtyObj == null)
                        {
                            // For a row with Seq 3 and material number M01, the message holds 3
                            // and M01 in its second and third slots, after the entry name.
                            sError = string.Format(sErrorFmt, EntryName, dataEntity["Seq"], materialObj["Number"], materialObj["Name"]);
                            // The error carries the row Id and the code BOM001, and is attached to
                            // the row's data object.
                            errorInfo = new ValidationErrorInfo("", dataEntity["Id"].ToString(), dataEntity.DataEntityIndex, dataEntity.RowIndex, "BOM001", sError, "");
                            validateContext.AddError(dataEntity.DataEntity, errorInfo);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// 判断物料的库存属性中是否启用了BOM版本维度
        /// </summary>
        /// <param name="materialObj"></param>
        private bool CheckMaterialIsEnableBomAndAffactPrice(DynamicObject materialObj)
        {
            bool bResult = false;

            if (materialObj == null)
            {
                return bResult;
            }

            // Scans the material's inventory property rows for the BOM version entry. Only that
            // entry's IsEnable flag decides the result, and the scan stops at the first enabled
            // match.
            DynamicObjectCollection invPtyCol = materialObj["MaterialInvPty"] as DynamicObjectCollection;

            foreach (DynamicObject invPty in invPtyCol)
            {
                if (Convert.ToInt32(invPty["InvPtyId_Id"]) == (Int32)Enu_MtrlInvpty.BOMVersion
                    && Convert.ToBoolean(invPty["IsEnable"]))
                {
                    bResult = true;
                    break;
                }
            }

            return bResult;

        }
    }
}
