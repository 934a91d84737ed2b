/*
 * Runs an action inside a named Revit transaction, committing on success and rolling back on any
 * exception, then rethrowing with the transaction name in the message and the original as the
 * inner exception.
 */
using System;
using Autodesk.Revit.DB;

namespace Talvinia.ProjectSetupTools.Utilities
{
    public static class RevitTransactionUtils
    {
        public static void ExecuteInTransaction(
            Document doc,
            string transactionName,
            Action action)
        {
            using (var trans = new Transaction(doc, transactionName))
            {
                trans.Start();
                try
                {
                    // Commit sits inside the try, so a commit failure is also rolled back and
                    // wrapped.
                    action();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    throw new Exception($"Transaction '{transactionName}' failed: {ex.Message}", ex);
                }
            }
        }
    }
}
