using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LORVATOR.Availability
{
    /// <summary>
    /// Determines when the Model Explorer command should be available.
    /// </summary>
    public class ModelAvailability : IExternalCommandAvailability
    {
        /// <summary>
        /// Determines if the command is available.
        /// </summary>
        /// <param name="applicationData">The UI application.</param>
        /// <param name="selectedCategories">The selected categories.</param>
        /// <returns>True if an active document exists.</returns>
        public bool IsCommandAvailable(
            UIApplication applicationData,
            CategorySet selectedCategories)
        {
            // Only whether a document is active is checked; the licence and the dialog state are
            // not checked until the command runs.
            return applicationData?.ActiveUIDocument?.Document != null;
        }
    }
}
