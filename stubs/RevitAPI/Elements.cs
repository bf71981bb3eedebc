// Stand-in for Revit's API, written from this project's calls; not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    /// <summary>A model element; made with an object initialiser, then added with Document.AddElement.</summary>
    public class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public Document Document { get; internal set; }

        /// <summary>
        /// Name and Pinned change here with no open transaction, and a rollback does not undo them.
        /// Revit throws when either is set outside a transaction.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public Category Category { get; set; }

        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;

        public bool Pinned { get; set; }

        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;

        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;

        public DesignOption DesignOption { get; set; }

        /// <summary>Stand-in extra: the id GetTypeId returns.</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public ParameterSet Parameters => new ParameterSet(_parameters);

        public ElementId GetTypeId() => TypeId;

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        public Parameter get_Parameter(BuiltInParameter parameterId) => _parameters.FirstOrDefault(p => p.BuiltInId == parameterId);

        /// <summary>True when the view hides this element itself (not its category).</summary>
        public bool IsHidden(View view) => view.HiddenIds.Contains(Id);

        /// <summary>Host side: adds a parameter.</summary>
        public Parameter AddParameter(string name, StorageType type, object value = null, bool isReadOnly = false) =>
            Add(new Parameter(this, null, name, type, value, isReadOnly));

        /// <summary>Host side: adds a built-in parameter, found by get_Parameter.</summary>
        public Parameter AddParameter(BuiltInParameter id, string name, StorageType type, object value = null, bool isReadOnly = false) =>
            Add(new Parameter(this, id, name, type, value, isReadOnly));

        private Parameter Add(Parameter parameter)
        {
            _parameters.Add(parameter);
            return parameter;
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; } = string.Empty;
    }

    public class Level : Element { }

    public class Wall : Element { }

    public class CurveElement : Element { }

    public class AreaScheme : Element { }

    public class DesignOption : Element { }

    public class Area : Element
    {
        public AreaScheme AreaScheme { get; set; }
    }

    /// <summary>An array of copies; the id lists are stand-in extras.</summary>
    public class BaseArray : Element
    {
        public List<ElementId> CopiedMemberIds { get; set; } = new List<ElementId>();

        public List<ElementId> OriginalMemberIds { get; set; } = new List<ElementId>();

        public ICollection<ElementId> GetCopiedMemberIds() => CopiedMemberIds.ToList();

        public ICollection<ElementId> GetOriginalMemberIds() => OriginalMemberIds.ToList();
    }

    public class RevitLinkInstance : Element
    {
        /// <summary>Stand-in extra: the linked document, null when unloaded.</summary>
        public Document LinkDocument { get; set; }

        public Document GetLinkDocument() => LinkDocument;
    }

    public class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _parameters;

        internal ParameterSet(List<Parameter> parameters) { _parameters = parameters.ToList(); }

        public IEnumerator GetEnumerator() => _parameters.GetEnumerator();
    }

    /// <summary>A value on an element. Writes need an open transaction and are undone by its rollback.</summary>
    public class Parameter
    {
        private static readonly Regex LeadingNumber = new Regex(@"^\s*[-+]?(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?");
        private readonly Element _element;
        private object _value;

        internal Parameter(Element element, BuiltInParameter? builtInId, string name, StorageType type, object value, bool isReadOnly)
        {
            _element = element;
            BuiltInId = builtInId;
            Definition = new Definition(name);
            StorageType = type;
            IsReadOnly = isReadOnly;
            _value = type == StorageType.Double && value is int i ? (double)i : value;
        }

        internal BuiltInParameter? BuiltInId { get; }

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        public bool IsReadOnly { get; }

        public bool HasValue => _value != null;

        /// <summary>Stand-in extra: the display unit of a Double value, e.g. "mm".</summary>
        public string Unit { get; set; }

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;

        public int AsInteger() => StorageType == StorageType.Integer && _value != null ? (int)_value : 0;

        public double AsDouble() => StorageType == StorageType.Double && _value != null ? (double)_value : 0;

        public ElementId AsElementId() => StorageType == StorageType.ElementId && _value != null ? (ElementId)_value : ElementId.InvalidElementId;

        /// <summary>The value as shown: a number with its unit, or a referenced element's name.</summary>
        public string AsValueString()
        {
            if (_value == null) return null;
            switch (StorageType)
            {
                // The stored double is printed unrounded in invariant format, with Unit appended.
                // Revit converts from its internal units (feet for lengths) to the document's
                // display units and formats the result, so a stored 10.0 length can show as 3048
                // mm.
                case StorageType.Double:
                    string number = ((double)_value).ToString(CultureInfo.InvariantCulture);
                    return string.IsNullOrEmpty(Unit) ? number : number + " " + Unit;
                case StorageType.ElementId:
                    return _element.Document?.GetElement((ElementId)_value)?.Name;
                default:
                    return Convert.ToString(_value, CultureInfo.InvariantCulture);
            }
        }

        public bool Set(string value) => Write(StorageType.String, value);

        public bool Set(int value) => Write(StorageType.Integer, value);

        public bool Set(double value) => Write(StorageType.Double, value);

        public bool Set(ElementId value) => Write(StorageType.ElementId, value);

        /// <summary>Sets a Double from the number the text starts with (units after it are ignored).</summary>
        public bool SetValueString(string text)
        {
            // Here the bare leading number is stored as it is. Revit reads the text in the
            // document's display units, honours a unit written after the number and converts the
            // value to internal units.
            Match match = LeadingNumber.Match(text ?? string.Empty);
            return StorageType == StorageType.Double && match.Success &&
                Write(StorageType.Double, double.Parse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        private bool Write(StorageType type, object value)
        {
            Transaction transaction = _element.Document?.RequireTransaction();
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            if (type != StorageType) return false;
            object old = _value;
            transaction?.Undo.Add(() => _value = old);
            _value = value;
            return true;
        }
    }

    /// <summary>Points at an element; a link reference points through a link instance.</summary>
    public class Reference
    {
        public Reference(Element element)
        {
            ElementId = element.Id;
        }

        private Reference(ElementId elementId, ElementId linkedElementId)
        {
            ElementId = elementId;
            LinkedElementId = linkedElementId;
        }

        public ElementId ElementId { get; }

        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;

        public Reference CreateLinkReference(RevitLinkInstance linkInstance) => new Reference(linkInstance.Id, ElementId);
    }
}
