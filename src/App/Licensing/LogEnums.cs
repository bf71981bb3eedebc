/*
 * Declares enumerations and a logging contract, with no logic; enum members are numbered from zero
 * in declaration order.
 */
namespace App.Licensing {
    public enum Status {
        Member0,
        Member1,
        Member2
    }
    public interface ILogger {
        void Log(string message);
        void LogWarning(string message);
        void LogError(string message);
        /// <summary>
        /// A call with only a message binds to the single-parameter Log above, because C# prefers
        /// an overload needing no omitted optional arguments.
        /// </summary>
        void Log(string message, System.Exception exception = null);
    }
    public enum ItemKind {
        Contains,
        DoesNotContain,
        Equal,
        DoesNotEqual,
        GreaterThan,
        LessThan,
        HasValue,
        HasNoValue,
        IsYes,
        IsNo
    }
    public enum Toggle {
        Member0,
        Member1
    }
    internal enum Stage {
        Text,
        Bool,
        Long,
        Null,
        Array,
        Unset
    }
    public enum Direction {
        Member0,
        Member1,
        Member2,
        Member3
    }
}
