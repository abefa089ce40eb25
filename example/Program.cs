// The start: does the host's part for one operation on bills of one form.
//   dotnet run --project example -- <FormId> <Operation> <bills.json | billId...>
// Save takes a JSON file of bills; the other operations take the ids of stored bills.
using System;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: <FormId> <Operation> <bills.json | billId...>");
    return 2;
}
var ctx = new Context();
try
{
    FormMetadata metadata = MetaDataServiceHelper.Load(ctx, args[0]) ?? throw new KDException("", $"no form {args[0]} in forms.xml");
    BusinessInfo info = metadata.BusinessInfo;
    DynamicObject[] bills = args[1] == "Save"
        ? BillFile.Read(ctx, info.GetDynamicObjectType(), File.ReadAllText(args[2]))
        : BusinessDataServiceHelper.Load(ctx, args.Skip(2).Select(long.Parse).Cast<object>().ToArray(), info.GetDynamicObjectType());
    IOperationResult result = OperationService.Execute(ctx, info, args[1], bills, new OperateOption());
    Console.WriteLine($"{args[0]} {args[1]} {(result.IsSuccess ? "succeeded" : "failed")}: {string.Join(",", bills.Select(b => b["Id"]))}");
    result.ValidationErrors.ForEach(e => Console.WriteLine("error: " + e.Message));
    result.OperateResult.ForEach(m => Console.WriteLine("message: " + m.Message));
    return result.IsSuccess ? 0 : 1;
}
catch (KDInteractionException e)
{
    Console.Error.WriteLine(e.InteractionContext.SimpleMessage);
    return 1;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
