using System;
using System.Collections.Generic;

namespace App.Licensing;

/// <summary>
/// Single config field with a typed value.
/// </summary>
internal struct StoredValue
{
    /// <summary>
    /// The kind of value stored in this field.
    /// </summary>
    internal Stage Kind;

    /// <summary>
    /// String value. Valid when <see cref="Kind"/> == <see cref="Stage.Text"/>.
    /// </summary>
    internal string TextValue;

    /// <summary>
    /// Boolean value. Valid when <see cref="Kind"/> == <see cref="Stage.Bool"/>.
    /// </summary>
    internal bool BoolValue;

    /// <summary>
    /// Long integer value. Valid when <see cref="Kind"/> == <see cref="Stage.Long"/>.
    /// </summary>
    internal long LongValue;

    /// <summary>
    /// String array value. Valid when <see cref="Kind"/> == <see cref="Stage.Array"/>.
    /// </summary>
    internal string[] ArrayValue;

    /// <summary>
    /// Create a string field.
    /// </summary>
    internal static StoredValue FromText(string value)
    {
        // Starting from default leaves every other payload field zeroed or null, so a getter for
        // the wrong kind never sees stale data.
        StoredValue result = default;
        result.Kind = Stage.Text;
        result.TextValue = value;
        return result;
    }

    /// <summary>
    /// Create a boolean field.
    /// </summary>
    internal static StoredValue FromBool(bool value)
    {
        StoredValue result = default;
        result.Kind = Stage.Bool;
        result.BoolValue = value;
        return result;
    }

    /// <summary>
    /// Create a long field.
    /// </summary>
    internal static StoredValue FromLong(long value)
    {
        StoredValue result = default;
        result.Kind = Stage.Long;
        result.LongValue = value;
        return result;
    }

    /// <summary>
    /// Create a string array field.
    /// </summary>
    internal static StoredValue FromArray(string[] value)
    {
        StoredValue result = default;
        result.Kind = Stage.Array;
        result.ArrayValue = value;
        return result;
    }

    /// <summary>
    /// Shared field of the null kind.
    /// </summary>
    internal static readonly StoredValue NullValue = new StoredValue { Kind = Stage.Null };

    /// <summary>
    /// Shared field of the unset kind.
    /// </summary>
    internal static readonly StoredValue UnsetValue = new StoredValue { Kind = Stage.Unset };
}

/// <summary>
/// Type-safe config accessor.
/// </summary>
internal sealed class ValueStore
{
    /// <summary>
    /// The backing dictionary, indexed by config key.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, StoredValue> values;

    /// <summary>
    /// Wrap an existing config dictionary in a type-safe accessor.
    /// </summary>
    internal ValueStore(System.Collections.Generic.Dictionary<string, StoredValue> values)
    {
        // The dictionary is held by reference, not copied, so later changes by the owner show
        // through this store.
        this.values = values;
    }

    /// <summary>
    /// Test whether a key is present with any type.
    /// </summary>
    internal bool Contains(string key)
    {
        // True for any kind, including null and unset entries, so it answers presence, not
        // readability.
        return values.ContainsKey(key);
    }

    /// <summary>
    /// Type-safe string accessor. Returns false if the key is missing or
    /// not a string type.
    /// </summary>
    internal bool TryGetText(string key, out string value)
    {
        value = null;
        StoredValue entry;
        // Both conditions must hold; a key present under another kind returns false with the
        // output left at null.
        if (values.TryGetValue(key, out entry) && entry.Kind == Stage.Text)
        {
            value = entry.TextValue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Look up a boolean configuration field by name.
    /// </summary>
    internal bool TryGetBool(string key, out bool value)
    {
        value = false;
        StoredValue entry;
        if (values.TryGetValue(key, out entry) && entry.Kind == Stage.Bool)
        {
            value = entry.BoolValue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Look up a 64-bit integer configuration field by name.
    /// </summary>
    internal bool TryGetLong(string key, out long value)
    {
        // Zero is only a placeholder on failure; callers must use the return value to tell a
        // stored zero from a miss.
        value = 0L;
        StoredValue entry;
        if (values.TryGetValue(key, out entry) && entry.Kind == Stage.Long)
        {
            value = entry.LongValue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Look up a string array configuration field by name.
    /// </summary>
    internal bool TryGetArray(string key, out string[] value)
    {
        value = null;
        StoredValue entry;
        if (values.TryGetValue(key, out entry) && entry.Kind == Stage.Array)
        {
            value = entry.ArrayValue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Look up a string configuration field by name. Treats explicit-null
    /// values (<see cref="Stage.Null"/>) as success and sets the output
    /// to null; missing keys return false.
    /// </summary>
    internal bool TryGetTextOrNull(string key, out string value)
    {
        value = null;
        StoredValue entry;
        // A missing key fails here before the kind checks, so null is reported only for a key
        // actually stored as Null.
        if (!values.TryGetValue(key, out entry))
        {
            return false;
        }
        if (entry.Kind == Stage.Text)
        {
            value = entry.TextValue;
            return true;
        }
        if (entry.Kind == Stage.Null)
        {
            value = null;
            return true;
        }
        // Any other kind, such as a bool or unset entry, fails rather than being turned into text.
        return false;
    }
}
