using Autodesk.Revit.UI;
using LORVATOR.Commands;

namespace LORVATOR
{
    /// <summary>
    /// The add-in's application entry, registered in LORVATOR.addin. Its shutdown frees the licence seat.
    /// </summary>
    public class ModelExplorerApplication : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            ModelExplorerCommand.ReleaseLicenseSeatBlocking();
            return Result.Succeeded;
        }
    }
}
