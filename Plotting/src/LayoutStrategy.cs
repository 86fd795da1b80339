/*
 * Returns the current layout, opened for read through the caller's transaction, as an object for
 * the plotting interface.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EplotPlugin_Cad_Core.Interface.PlotStrategy.SubStrategy;
using System;


namespace Plotting
{
    public class LayoutStrategy : IGetLayoutStrategy
    {
        public Object GetLayout(object transactionObj)
        {
            try
            {
                var transaction =  transactionObj as Transaction;
                var layoutManager = LayoutManager.Current;
                return transaction.GetObject(layoutManager.GetLayoutId(layoutManager.CurrentLayout), OpenMode.ForRead) as Layout;
            }
            catch (Exception)
            {
                // A bare throw rethrows the exception and keeps its original stack trace.
                throw;
            }
        }
    }
}
