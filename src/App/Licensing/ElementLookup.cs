using System;
using Autodesk.Revit.DB;

namespace App.Licensing
{
    /// <summary>
    /// Null-safe element lookups shared by the collectors, the filter engine and the controller.
    /// </summary>
    public static class ElementLookup
    {
        /// <summary>
        /// The element with the given id, or null for a null document or id, or when the lookup throws.
        /// </summary>
        public static Element GetElement(Document doc, ElementId id)
        {
            if (doc == null || id == null)
            {
                return null;
            }
            try
            {
                return doc.GetElement(id);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static long GetIdValue(ElementId id) => id.Value;
    }
}
