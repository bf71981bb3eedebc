using Autodesk.Revit.DB;

namespace App.Licensing
{
    /// <summary>
    /// Holds two element ids with no link between them; each getter returns null until its setter
    /// has been called.
    /// </summary>
    public class ElementIdHolder
    {
        private ElementId _firstElementId;
        private ElementId _secondElementId;

        public ElementId GetFirstElementId()
        {
            return _firstElementId;
        }

        public void SetFirstElementId(ElementId elementId)
        {
            _firstElementId = elementId;
        }

        public ElementId GetSecondElementId()
        {
            return _secondElementId;
        }

        public void SetSecondElementId(ElementId elementId)
        {
            _secondElementId = elementId;
        }
    }
}
