using Autodesk.Revit.DB;

namespace App.Licensing
{
    /// <summary>
    /// Holds a link instance id and the id of an element in that link's document; each getter
    /// returns null until its setter has been called.
    /// </summary>
    public class ElementIdHolder
    {
        private ElementId _linkInstanceId;
        private ElementId _linkedElementId;

        public ElementId GetLinkInstanceId()
        {
            return _linkInstanceId;
        }

        public void SetLinkInstanceId(ElementId elementId)
        {
            _linkInstanceId = elementId;
        }

        public ElementId GetLinkedElementId()
        {
            return _linkedElementId;
        }

        public void SetLinkedElementId(ElementId elementId)
        {
            _linkedElementId = elementId;
        }
    }
}
