using System;

/// <summary>
/// Also runs an action on a value and hands the value back, so a new object can be set up inside
/// one expression. For a struct the action takes the value by ref, so its changes are kept in the
/// returned copy.
/// </summary>
public static class ObjectExtensions
{
    public delegate void RefAction<T>(ref T value);

    public static T Also<T>(this T value, Action<T> action) where T : class
    {
        action(value);
        return value;
    }

    public static T Also<T>(this T value, RefAction<T> action) where T : struct
    {
        action(ref value);
        return value;
    }
}
