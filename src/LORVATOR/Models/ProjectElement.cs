using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace LORVATOR.Models
{
    public enum ElementType
    {
        Category,
        Element,
        Sheet
    }

    /// <summary>
    /// A node of the element tree: a category, or an element under it.
    /// </summary>
    public class ProjectElement
    {
        public string Name { get; set; }

        /// <summary>
        /// Null on a category node.
        /// </summary>
        public ElementId ElementId { get; set; }

        public ElementType ElementType { get; set; }

        public List<ProjectElement> Children { get; } = new List<ProjectElement>();
    }

    /// <summary>
    /// One parameter row of the details panel.
    /// </summary>
    public class ParameterItem
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public bool IsReadOnly { get; set; }
    }
}
