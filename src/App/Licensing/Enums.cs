/*
 * Declares enumerations only, with no logic. No member has an explicit value, so each takes its
 * position from zero in declaration order; inserting or reordering members shifts the integer
 * behind every later member.
 */
namespace App.Licensing {
    public enum Option {
        Member0,
        Member1,
        Member2,
        Member3,
        Member4,
        Member5,
        Member6,
        Member7,
        Member8,
        Member9,
        Member10
    }
    public enum Switch {
        Member0,
        Member1
    }
    internal enum Flag {
        Member0,
        Member1
    }
}
namespace LORVATOR.Models {
    public enum SortByChoice
    {
        Category,
        Level,
        Workset,
        Phase,
        Family,
        ElementType,
        DesignOption
    }
    public enum ParameterInputType
    {
        Text,
        Number,
        YesNo,
        Level,
        Phase,
        Material,
        ElementPicker,
        IntegerEnum,
        ReadOnly // For non-editable values
    }
    /// <summary>
    /// EntireProject is 0, so it is the value a DisplayMode field holds until assigned.
    /// </summary>
    public enum DisplayMode
    {
        EntireProject,
        ActiveView,
        CurrentSelection,
        Warnings,
        LinkedModels,
        EntireProjectWithLinks
    }
    /// <summary>
    /// All is 0 and is likewise the default of an unassigned FilterByChoice.
    /// </summary>
    public enum FilterByChoice
    {
        All,
        ModelElements,
        Annotations,
        WithWarnings,
        WithoutWarnings,
        Walls,
        Doors,
        Windows,
        Floors,
        Ceilings,
        Roofs,
        Columns,
        Stairs,
        Railings,
        CurtainPanels,
        GenericModels,
        Rooms,
        Areas,
        Furniture,
        Structural,
        MEP
    }
    /// <summary>
    /// Members rise from Low at 0 to Critical at 3, so numeric comparisons rank severity in that
    /// order.
    /// </summary>
    public enum WarningSeverity
    {
        Low,
        Medium,
        High,
        Critical
    }
}
