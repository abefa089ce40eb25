// Stand-in for the host platform's plug-in surface: the operation plug-in base class, its event
// arguments, the validators, and the results an operation hands back.
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core
{
    /// <summary>A bill or an entity row as a validator sees it, with its place in the operation.</summary>
    public class ExtendedDataEntity
    {
        public ExtendedDataEntity(DynamicObject dataEntity, int dataEntityIndex, int rowIndex)
        {
            DataEntity = dataEntity;
            DataEntityIndex = dataEntityIndex;
            RowIndex = rowIndex;
        }

        public DynamicObject DataEntity { get; }
        public int DataEntityIndex { get; }
        public int RowIndex { get; }

        public object this[string name] => DataEntity[name];
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    using Kingdee.BOS.Core;

    public class PreparePropertysEventArgs
    {
        public List<string> FieldKeys { get; } = new List<string>();
    }

    public class AddValidatorsEventArgs
    {
        public List<AbstractValidator> Validators { get; } = new List<AbstractValidator>();
    }

    public class BeforeExecuteOperationTransaction
    {
        internal BeforeExecuteOperationTransaction(ExtendedDataEntity[] selectedRows)
        {
            SelectedRows = selectedRows;
        }

        public ExtendedDataEntity[] SelectedRows { get; }
    }

    public class BeginOperationTransactionArgs
    {
        internal BeginOperationTransactionArgs(DynamicObject[] dataEntitys)
        {
            DataEntitys = dataEntitys;
        }

        public DynamicObject[] DataEntitys { get; }
    }

    public class EndOperationTransactionArgs
    {
        internal EndOperationTransactionArgs(DynamicObject[] dataEntitys)
        {
            DataEntitys = dataEntitys;
        }

        public DynamicObject[] DataEntitys { get; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    /// <summary>The base of the plug-ins that an operation runs; the host sets the properties.</summary>
    public abstract class AbstractOperationServicePlugIn
    {
        public Context Context { get; internal set; }
        public BusinessInfo BusinessInfo { get; internal set; }
        public OperateOption Option { get; internal set; }
        public IOperationResult OperationResult { get; internal set; }

        public virtual void OnPreparePropertys(PreparePropertysEventArgs e)
        {
        }

        public virtual void OnAddValidators(AddValidatorsEventArgs e)
        {
        }

        public virtual void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
        }

        public virtual void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
        }

        public virtual void EndOperationTransaction(EndOperationTransactionArgs e)
        {
        }
    }
}

namespace Kingdee.BOS.Core.Validation
{
    using Kingdee.BOS.Core;

    public abstract class AbstractValidator
    {
        /// <summary>FBillHead for the bills, or the key of the entity whose rows are checked.</summary>
        public string EntityKey { get; set; }

        public bool AlwaysValidate { get; set; }

        public abstract void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx);
    }

    public class ValidateContext
    {
        internal ValidateContext(BusinessInfo businessInfo, string operationNumber)
        {
            BusinessInfo = businessInfo;
            OperationNumber = operationNumber;
        }

        public BusinessInfo BusinessInfo { get; }
        public string OperationNumber { get; }
        internal List<ValidationErrorInfo> Errors { get; } = new List<ValidationErrorInfo>();

        public void AddError(object dataEntity, ValidationErrorInfo errorInfo)
        {
            Errors.Add(errorInfo);
        }
    }

    public class ValidationErrorInfo
    {
        public ValidationErrorInfo(string errorFieldKey, string billPKID, int dataEntityIndex, int rowIndex, string id, string message)
            : this(errorFieldKey, billPKID, dataEntityIndex, rowIndex, id, message, "")
        {
        }

        /// <summary>
        /// This stub keeps only the message and the title and drops the field key, the bill id,
        /// both indexes and the id. The platform's class keeps all of these as properties of the
        /// error.
        /// </summary>
        public ValidationErrorInfo(string errorFieldKey, string billPKID, int dataEntityIndex, int rowIndex, string id, string message, string title)
        {
            Message = message;
            Title = title;
        }

        public string Message { get; }
        public string Title { get; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    using Kingdee.BOS.Core.Interaction;

    public class OperateResult
    {
        public string Message { get; set; }
    }

    public interface IOperationResult
    {
        bool IsSuccess { get; set; }
        List<ValidationErrorInfo> ValidationErrors { get; }
        List<OperateResult> OperateResult { get; }
    }

    public class OperationResult : IOperationResult, IInteractionResult
    {
        public bool IsSuccess { get; set; } = true;
        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
        public List<OperateResult> OperateResult { get; } = new List<OperateResult>();
        public InteractionContext InteractionContext { get; set; }
        public string Sponsor { get; set; }
    }
}

namespace Kingdee.BOS.Core.Interaction
{
    using System;
    using Kingdee.BOS.Orm;

    public interface IInteractionResult
    {
        InteractionContext InteractionContext { get; }
        string Sponsor { get; }
    }

    /// <summary>What an operation that needs the user's answer hands to the client.</summary>
    public class InteractionContext
    {
        public OperateOption Option { get; set; }
        public Context Context { get; set; }
        public string InteractionFormId { get; set; }
        public object FormShowParameter { get; set; }
        public bool IsInteractive { get; set; }
        public string SimpleMessage { get; set; }
    }

    public class KDInteractionException : Exception
    {
        public KDInteractionException(OperateOption option, string sponsor)
            : base(sponsor)
        {
            InteractionContext = new InteractionContext { Option = option };
        }

        public KDInteractionException(string message)
            : base(message)
        {
            InteractionContext = new InteractionContext();
        }

        public InteractionContext InteractionContext { get; }
    }
}
