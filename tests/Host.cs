// Helpers: bills read from JSON as the start reads them, run through the host's pipeline, and
// rows read back from the test command's own PostgreSQL.
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Crm.Tests
{
    /// <summary>
    /// Every test class calls these static helpers, which share one default Context. The assembly
    /// attribute above stops tests running in parallel, since they write to one database, including
    /// user- and organisation-keyed parameter rows.
    /// </summary>
    public static class Host
    {
        public static readonly Context Ctx = new Context();

        public static BusinessInfo Info(string formId)
        {
            // Metadata is loaded again on each call; Bills, Load and Run all go through this
            // method.
            return MetaDataServiceHelper.Load(Ctx, formId).BusinessInfo;
        }

        public static DynamicObject[] Bills(string formId, string json)
        {
            return BillFile.Read(Ctx, Info(formId).GetDynamicObjectType(), json);
        }

        public static DynamicObject[] Load(string formId, params long[] ids)
        {
            // The ids are boxed into an object array for the service, and the bills come back
            // typed by the form's metadata.
            return BusinessDataServiceHelper.Load(Ctx, ids.Cast<object>().ToArray(), Info(formId).GetDynamicObjectType());
        }

        public static IOperationResult Run(string formId, string operation, DynamicObject[] bills, OperateOption option = null, Context ctx = null)
        {
            // A null option becomes a new OperateOption, and a null ctx falls back to the shared
            // Ctx.
            return OperationService.Execute(ctx ?? Ctx, Info(formId), operation, bills, option ?? new OperateOption());
        }

        public static IOperationResult Run(string formId, string operation, params long[] ids)
        {
            // Loads the bills by id first, so the operation works on what is stored.
            return Run(formId, operation, Load(formId, ids));
        }

        /// <summary>Saves one bill that must pass, and gives its id.</summary>
        public static long Save(string formId, string json)
        {
            DynamicObject[] bills = Bills(formId, json);
            IOperationResult result = Run(formId, "Save", bills);
            // The validation messages become the assertion message, so a refused save shows why it
            // failed.
            Assert.True(result.IsSuccess, string.Join("; ", result.ValidationErrors.Select(e => e.Message)));
            // The id is read from the same object that Save filled in.
            return (long)bills[0]["Id"];
        }

        public static DataRow Row(string table, string keyColumn, long id)
        {
            // Only the id is a parameter; the table and key names go straight into the SQL.
            // Rows[0] throws when no row matches.
            return DBUtils.Select(Ctx, $"SELECT * FROM {table} WHERE {keyColumn}=$1", id).Rows[0];
        }

        public static DataRowCollection Rows(string sql, params object[] values)
        {
            return DBUtils.Select(Ctx, sql, values).Rows;
        }
    }
}
