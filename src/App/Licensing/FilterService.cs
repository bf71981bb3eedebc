/*
 * Filters the elements of a Revit document by parameter rules and supplies the names and values a
 * filter UI can offer. A caller lists candidate ids with GetAllElementIds, builds parameter
 * choices with CollectParameterNames and value choices with GetFilterValues, then passes
 * FilterRule rows to FilterElements. Each row is checked by EvaluateRow, which gets the element's
 * value as a string from ResolveParameterValue and compares it with the row's operator.
 * ActionEventHandler holds a single pending delegate that Revit runs when its external event is
 * raised, so work queued from elsewhere executes inside the Revit API context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace App.Licensing
{
    /// <summary>
    /// One filter row: a parameter name (a real parameter or one of the built-in keys), an
    /// operator, and a comparison value that the value-less operators ignore.
    /// </summary>
    public class FilterRule
    {
        public string ParameterName { get; set; }
        public ItemKind Operator { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Parametric filter engine. Resolves instance, type, and built-in parameters against
    /// each Revit element and evaluates one or more {parameter, operator, value} rows joined
    /// by AND or by OR.
    /// </summary>
    public class FilterService
    {
        public const string EmptyValue = "";

        /// <summary>
        /// Built-in keys use a reserved "__builtin:...__" form so they can share one name list with
        /// real parameters; ResolveParameterValue tests these keys before any parameter lookup.
        /// </summary>
        public static readonly string IdKey             = "__builtin:Id__";
        public static readonly string NameKey           = "__builtin:Name__";
        public static readonly string CategoryKey       = "__builtin:Category__";
        public static readonly string FamilyKey         = "__builtin:FamilyName__";
        public static readonly string TypeKey           = "__builtin:TypeName__";
        public static readonly string LevelKey          = "__builtin:Level__";
        public static readonly string WorksetKey        = "__builtin:Workset__";
        public static readonly string DesignOptionKey   = "__builtin:DesignOption__";
        public static readonly string ViewKey           = "__builtin:View__";
        public static readonly string PinnedKey         = "__builtin:Pinned__";
        public static readonly string GroupKey          = "__builtin:Group__";
        public static readonly string HiddenKey         = "__builtin:Hidden__";

        /// <summary>
        /// The order here is the order the built-ins appear at the top of CollectParameterNames'
        /// result.
        /// </summary>
        private static readonly string[] BuiltInNames = new[]
        {
            IdKey, NameKey, CategoryKey, FamilyKey, TypeKey,
            LevelKey, WorksetKey, DesignOptionKey, ViewKey,
            PinnedKey, GroupKey, HiddenKey,
        };

        private readonly Document _document;

        public FilterService(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Built-ins followed by the sorted union of instance and type parameter names across a sample.
        /// </summary>
        public List<string> CollectParameterNames(IEnumerable<ElementId> elementIds)
        {
            // Both sets ignore case, so "Mark" and "mark" count as one name.
            var instanceParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Seeded with the built-in keys so that an instance parameter whose name equals a key
            // is not added again to the list.
            var typeParams = new HashSet<string>(BuiltInNames, StringComparer.OrdinalIgnoreCase);

            int sampled = 0;
            foreach (ElementId id in elementIds)
            {
                // At most 250 elements are sampled to bound the cost on large models; only ids
                // that resolve to an element count toward the limit.
                if (sampled >= 250)
                    break;

                Element element = ElementLookup.GetElement(_document, id);
                if (element == null) continue;
                sampled++;

                foreach (Parameter param in element.Parameters)
                {
                    if (param.Definition == null) continue;
                    // Names already in the seeded set are skipped; unlike type parameters, which
                    // are added below without this check.
                    if (!typeParams.Contains(param.Definition.Name))
                        instanceParams.Add(param.Definition.Name);
                }

                ElementId typeId = element.GetTypeId();
                // Type parameters are merged into the same set, so the list gives no way to tell
                // an instance name from a type name.
                if (typeId != ElementId.InvalidElementId &&
                    ElementLookup.GetElement(_document, typeId) is Element elemType)
                {
                    foreach (Parameter param in elemType.Parameters)
                    {
                        if (param.Definition == null) continue;
                        instanceParams.Add(param.Definition.Name);
                    }
                }
            }

            // Result is the built-ins in fixed order, then the merged names sorted
            // case-insensitively; with no elements it holds only the built-ins.
            var result = new List<string>(BuiltInNames);
            result.AddRange(instanceParams.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>
        /// Returns the ids whose element passes all rows (matchAll true) or at least one row
        /// (matchAll false), keeping the input order.
        /// </summary>
        public List<ElementId> FilterElements(IList<FilterRule> filterRows,
                                              bool matchAll,
                                              IEnumerable<ElementId> elementIds)
        {
            // Null rows and rows with a blank parameter name are dropped, so a half-filled UI row
            // neither matches nor blocks a match.
            List<FilterRule> activeRows = (filterRows ?? new List<FilterRule>())
                .Where(r => !string.IsNullOrWhiteSpace(r?.ParameterName))
                .ToList();

            var matchedIds = new List<ElementId>();
            // With no usable rows the result is empty, not every element.
            if (activeRows.Count == 0) return matchedIds;

            foreach (ElementId id in elementIds)
            {
                Element element = ElementLookup.GetElement(_document, id);
                if (element == null) continue;

                bool result;
                try
                {
                    // All and Any stop at the first deciding row, so later rows are not evaluated
                    // once the outcome is known.
                    result = matchAll
                        ? activeRows.All(row => EvaluateRow(element, row))
                        : activeRows.Any(row => EvaluateRow(element, row));
                }
                catch (Exception ex)
                {
                    // An exception on one element is logged and counts as no match, so one bad
                    // element does not abort the whole filter.
                    Logger.Log(
                        $"[ModelExplorer] Filter error for element {id}: {ex.Message}");
                    result = false;
                }

                if (result) matchedIds.Add(id);
            }

            return matchedIds;
        }

        /// <summary>
        /// Collects every non-type element that has a category, which leaves out elements with no
        /// category.
        /// </summary>
        public List<ElementId> GetAllElementIds()
        {
            using var collector = new FilteredElementCollector(_document);
            return collector
                .WhereElementIsNotElementType()
                .Where(e => e.Category != null)
                .Select(e => e.Id)
                .ToList();
        }

        /// <summary>
        /// Returns a fixed list of choices for built-in keys that have one, and null for any other
        /// name, including real parameters; an empty list means the key applies but has no values
        /// in this document.
        /// </summary>
        public List<string> GetFilterValues(string parameterName)
        {
            if (string.IsNullOrEmpty(parameterName)) return null;

            try
            {
                // Key matching here is exact and case-sensitive, unlike the case-insensitive name
                // sets above.
                if (parameterName == PinnedKey ||
                    parameterName == GroupKey  ||
                    parameterName == HiddenKey)
                {
                    return [nameof(BoolValue.Yes), nameof(BoolValue.No)];
                }

                if (parameterName == WorksetKey)
                {
                    // Worksets don't exist in non-workshared documents.
                    if (!_document.IsWorkshared) return new List<string>();

                    using var wsCollector = new FilteredWorksetCollector(_document);
                    // Only user worksets are listed; other workset kinds are left out.
                    return wsCollector.OfKind(WorksetKind.UserWorkset)
                        .Select(w => w.Name)
                        .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                if (parameterName == CategoryKey)
                {
                    var catNames = new List<string>();
                    // Lists every category in the document's settings, not just categories that
                    // elements actually use.
                    foreach (Category cat in _document.Settings.Categories)
                    {
                        if (cat != null && !string.IsNullOrEmpty(cat.Name))
                            catNames.Add(cat.Name);
                    }
                    return catNames
                        .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                if (parameterName == DesignOptionKey)
                {
                    // Design option and level names are sorted but not de-duplicated, unlike view
                    // names below.
                    using var dopCollector = new FilteredElementCollector(_document);
                    return dopCollector
                        .OfClass(typeof(DesignOption))
                        .Select(e => e.Name)
                        .Where(s => !string.IsNullOrEmpty(s))
                        .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                if (parameterName == LevelKey)
                {
                    using var lvlCollector = new FilteredElementCollector(_document);
                    return lvlCollector
                        .OfClass(typeof(Level))
                        .Select(e => e.Name)
                        .Where(s => !string.IsNullOrEmpty(s))
                        .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                if (parameterName == ViewKey)
                {
                    using var viewCollector = new FilteredElementCollector(_document);
                    IEnumerable<string> viewValues = viewCollector
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .Where(v => v != null && !v.IsTemplate && !string.IsNullOrEmpty(v.Name))
                        .Select(v => v.Name);
                    // Different views can share a name, so names are de-duplicated
                    // case-insensitively before sorting.
                    return viewValues
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(
                    $"[ModelExplorer] GetParameterValues failed for '{parameterName}': {ex.Message}");
            }

            // Reached for names with no fixed choices, or after a logged failure.
            return null;
        }

        private bool EvaluateRow(Element element, FilterRule row)
        {
            // isValid is false when the value does not exist for this element, which lets the
            // presence operators tell a missing value from an empty one.
            string actual = ResolveParameterValue(element, row.ParameterName, out bool isValid);

            // HasValue and HasNoValue are exact opposites: a missing parameter or a whitespace
            // value gives HasNoValue true and HasValue false.
            if (row.Operator == ItemKind.HasValue)
                return isValid && !string.IsNullOrWhiteSpace(actual);
            if (row.Operator == ItemKind.HasNoValue)
                return !isValid || string.IsNullOrWhiteSpace(actual);
            // IsYes and IsNo are not opposites: when isValid is false, IsYes still tests the
            // returned text, but IsNo is false.
            if (row.Operator == ItemKind.IsYes)
                return IsBoolTrue(actual);
            if (row.Operator == ItemKind.IsNo)
                return isValid && !IsBoolTrue(actual);

            // A null value or threshold becomes empty text; an empty threshold makes Contains true
            // and DoesNotContain false for every element, because IndexOf of an empty string
            // returns 0.
            string threshold = row.Value ?? string.Empty;
            actual = actual ?? string.Empty;

            switch (row.Operator)
            {
                case ItemKind.Contains:
                    return actual.IndexOf(threshold, StringComparison.OrdinalIgnoreCase) >= 0;
                case ItemKind.DoesNotContain:
                    return actual.IndexOf(threshold, StringComparison.OrdinalIgnoreCase) < 0;
                case ItemKind.Equal:
                    return string.Equals(actual, threshold, StringComparison.OrdinalIgnoreCase);
                case ItemKind.DoesNotEqual:
                    return !string.Equals(actual, threshold, StringComparison.OrdinalIgnoreCase);
                case ItemKind.GreaterThan:
                case ItemKind.LessThan:
                    // Numeric comparison when both sides parse: "3.5 ft" against "2" gives 3.5 >
                    // 2, so GreaterThan is true.
                    if (TryParseDouble(actual, out double actN) &&
                        TryParseDouble(threshold, out double thrN))
                        return row.Operator == ItemKind.GreaterThan
                            ? actN > thrN : actN < thrN;
                    // Otherwise a case-insensitive ordinal text comparison, so "B" is greater than
                    // "a", and "10" is less than "9".
                    int cmp = string.Compare(actual, threshold, StringComparison.OrdinalIgnoreCase);
                    return row.Operator == ItemKind.GreaterThan ? cmp > 0 : cmp < 0;
                default:
                    // Operators not handled above never match.
                    return false;
            }
        }

        /// <summary>
        /// Resolves a parameter name against an element, trying built-ins first, then
        /// instance parameters, then type parameters.
        /// </summary>
        private string ResolveParameterValue(Element element, string paramName, out bool isValid)
        {
            // Starts valid; only branches whose value may be absent clear it.
            isValid = true;

            if (paramName == IdKey)
                return ElementLookup.GetIdValue(element.Id).ToString(CultureInfo.InvariantCulture);

            if (paramName == NameKey)
                return element.Name ?? string.Empty;

            if (paramName == CategoryKey)
                return element.Category?.Name ?? string.Empty;

            if (paramName == PinnedKey)
                return element.Pinned ? nameof(BoolValue.Yes) : nameof(BoolValue.No);

            if (paramName == GroupKey)
            {
                // The element counts as grouped when it has a valid group id.
                bool inGroup = element.GroupId != null &&
                               element.GroupId != ElementId.InvalidElementId;
                return inGroup ? nameof(BoolValue.Yes) : nameof(BoolValue.No);
            }

            if (paramName == TypeKey || paramName == FamilyKey)
            {
                // Type and family both come from the element's type; an element without a valid
                // ElementType yields invalid and empty.
                ElementId tid = element.GetTypeId();
                ElementType elemType =
                    tid != ElementId.InvalidElementId ? (ElementLookup.GetElement(_document, tid) as ElementType)
                                                      : null;
                if (elemType == null)
                {
                    isValid = false;
                    return string.Empty;
                }

                return paramName == TypeKey
                    ? (elemType.Name ?? string.Empty)
                    : (elemType.FamilyName ?? string.Empty);
            }

            if (paramName == LevelKey)
            {
                // With no valid level id the value is invalid; if the level id is set but its
                // element is not found, the value stays valid and empty.
                if (element.LevelId != null && element.LevelId != ElementId.InvalidElementId)
                    return ElementLookup.GetElement(_document, element.LevelId)?.Name ?? string.Empty;

                isValid = false;
                return string.Empty;
            }

            if (paramName == WorksetKey)
            {
                // In a non-workshared document the workset value is invalid, matching
                // GetFilterValues' empty list.
                if (!_document.IsWorkshared)
                {
                    isValid = false;
                    return string.Empty;
                }

                WorksetTable table = _document.GetWorksetTable();
                Workset ws = table.GetWorkset(element.WorksetId);
                return ws?.Name ?? string.Empty;
            }

            if (paramName == DesignOptionKey)
            {
                // Elements outside any design option give invalid and empty.
                DesignOption dOpt = element.DesignOption;
                if (dOpt == null)
                {
                    isValid = false;
                    return string.Empty;
                }
                return dOpt.Name ?? string.Empty;
            }

            if (paramName == ViewKey)
            {
                // Only view-specific elements have an owner view; all others give invalid and
                // empty.
                if (element.OwnerViewId == null ||
                    element.OwnerViewId == ElementId.InvalidElementId)
                {
                    isValid = false;
                    return string.Empty;
                }
                return ElementLookup.GetElement(_document, element.OwnerViewId)?.Name ?? string.Empty;
            }

            if (paramName == HiddenKey)
            {
                // For view-specific elements the owner view is tested; for all others the
                // document's active view is used.
                View view = (element.OwnerViewId != null &&
                             element.OwnerViewId != ElementId.InvalidElementId)
                    ? ElementLookup.GetElement(_document, element.OwnerViewId) as View
                    : _document.ActiveView;
                if (view == null)
                {
                    isValid = false;
                    return BoolValue.No;
                }
                return element.IsHidden(view) ? nameof(BoolValue.Yes) : nameof(BoolValue.No);
            }

            // The instance parameter wins; the type is searched only when the element has no
            // parameter by that name.
            Parameter param = element.LookupParameter(paramName);
            if (param == null)
            {
                ElementId typeId = element.GetTypeId();
                if (typeId != ElementId.InvalidElementId)
                {
                    param = ElementLookup.GetElement(_document, typeId)?.LookupParameter(paramName);
                }
            }

            if (param == null)
            {
                isValid = false;
                return string.Empty;
            }

            // A parameter that exists but has no value still returns its text, with isValid false,
            // so HasValue fails for it.
            isValid = param.HasValue;
            return GetParameterValueString(param);
        }

        /// <summary>
        /// Builds the display text for a parameter; the formatted value is used first, with the raw
        /// number in invariant culture as a fallback for integers and doubles.
        /// </summary>
        private static string GetParameterValueString(Parameter param)
        {
            try
            {
                switch (param.StorageType)
                {
                    case StorageType.String:
                        return param.AsString() ?? string.Empty;
                    case StorageType.Integer:
                        return param.AsValueString() ??
                            param.AsInteger().ToString(CultureInfo.InvariantCulture);
                    case StorageType.Double:
                        return param.AsValueString() ??
                            param.AsDouble().ToString(CultureInfo.InvariantCulture);
                    case StorageType.ElementId:
                        return param.AsValueString() ?? string.Empty;
                    default:
                        return param.AsValueString() ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Accepts Yes and BoolValue.Y ignoring case, but BoolValue.Check only as an exact,
        /// case-sensitive match.
        /// </summary>
        private static bool IsBoolTrue(string actual) =>
            !string.IsNullOrWhiteSpace(actual) &&
            (actual.Equals(nameof(BoolValue.Yes), StringComparison.OrdinalIgnoreCase) ||
             actual.Equals(BoolValue.Y, StringComparison.OrdinalIgnoreCase) ||
             actual == BoolValue.Check);

        /// <summary>
        /// Tolerates trailing units ("3.5 ft" -> 3.5, "250 mm" -> 250). Strips the thousands
        /// separator from the numeric prefix before parsing.
        /// </summary>
        private static bool TryParseDouble(string input, out double result)
        {
            // Leaves 0 in result when it returns false, as the TryParse pattern requires.
            result = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;

            string trimmed = input.Trim();
            int i = 0;
            // Takes the longest leading run of digits, signs, dots and commas; the first other
            // character ends the number, so "3.5 ft" gives "3.5" and "250 mm" gives "250".
            while (i < trimmed.Length &&
                   (char.IsDigit(trimmed[i]) || trimmed[i] == '.' ||
                    trimmed[i] == '-' || trimmed[i] == '+' || trimmed[i] == ','))
                i++;

            // Text that does not start with a number part, such as "ft 3", fails here.
            if (i == 0) return false;

            string numeric = trimmed[..i]
                .Replace(GeometryDataExtractor.ThousandsSeparator, string.Empty);
            // The invariant culture is tried first, then the current culture, so a prefix only the
            // local format accepts can still parse.
            return double.TryParse(numeric,
                                   NumberStyles.Float,
                                   CultureInfo.InvariantCulture,
                                   out result) ||
                   double.TryParse(numeric,
                                   NumberStyles.Float,
                                   CultureInfo.CurrentCulture,
                                   out result);
        }
    }

    /// <summary>
    /// Runs one queued action when Revit raises the matching external event, passing it the
    /// UIApplication.
    /// </summary>
    public class ActionEventHandler : IExternalEventHandler
    {
        private readonly object _lock = new();
        /// <summary>
        /// Only one action is held: queueing again before Execute runs replaces the earlier action,
        /// which is then never run.
        /// </summary>
        private Action<UIApplication> _pendingAction;

        public void QueueAction(Action<UIApplication> handler)
        {
            // Locked because QueueAction and Execute can run on different threads.
            lock (_lock) { _pendingAction = handler; }
        }

        public void Execute(UIApplication app)
        {
            Action<UIApplication> handler;
            // Taking and clearing under one lock makes each queued action run at most once, even
            // if the event is raised twice.
            lock (_lock)
            {
                handler = _pendingAction;
                _pendingAction = null;
            }

            // The event can be raised with nothing queued, for example after an earlier Execute
            // took the action.
            if (handler == null) return;

            // Exceptions are logged and not passed back to Revit, so a failing action only writes
            // a log entry.
            try
            {
                handler(app);
            }
            catch (Exception ex)
            {
                Logger.Log("[ModelExplorer] External event handler error.", ex);
            }
        }

        /// <summary>
        /// Revit shows this name for the handler; it comes from
        /// GeometryDataExtractor.ExternalEventName.
        /// </summary>
        public string GetName() => GeometryDataExtractor.ExternalEventName;
    }
}
