/*
 * Helpers for trace transformers that turn boxed values into byte arrays or pointer ids, and
 * classify a MethodPair by name patterns for async state machine methods and framework namespaces.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Trace.PostProcess;

namespace Mindscape.Elrolix.Agent.Transformers;

public static class Extensions
{
    /// <summary>
    /// Null or empty input gives an empty array.
    /// </summary>
    public static byte[] AsByteArray(this IList<object> values)
    {
        if (values == null || values.Count == 0)
        {
            return new byte[] { };
        }

        var data = new byte[values.Count];
        // Each element must be a boxed byte; a boxed int such as 5 fails the unboxing and makes
        // the whole result empty, while a null element throws NullReferenceException, which this
        // does not catch.
        try
        {
            for (var i = 0; i < values.Count; i++)
            {
                data[i] = (byte)values[i];
            }
        }
        catch (InvalidCastException)
        {
            return new byte[] { };
        }

        return data;
    }

    /// <summary>
    /// Null maps to 0.
    /// </summary>
    public static ulong ToPointerId(this object value)
    {
        ulong pointer = 0;
        if (value == null)
        {
            return pointer;
        }

        if (value is int)
        {
            var intPointer = (int)value;
            // The int is sign-extended, so -1 becomes 0xFFFFFFFFFFFFFFFF.
            pointer = (ulong)intPointer;
        }
        else
        {
            // Any value that is not an int must be a boxed long, or the unboxing throws
            // InvalidCastException.
            pointer = (ulong)(long)value;
        }

        return pointer;
    }

    /// <summary>
    /// Requires the method name MoveNext, exactly two recorded arguments and a class name
    /// containing "+&lt;".
    /// </summary>
    public static bool IsAsyncMoveNext(this MethodPair method)
        => method.MethodInfo.MethodName == "MoveNext"
            && method.Call.Arguments != null
            && method.Call.Arguments.Count == 2
            && method.MethodInfo.ClassName.Contains("+<");

    public static bool IsAsyncBoxMoveNext(this MethodPair method)
        => method.MethodInfo.ClassName.Contains("+AsyncStateMachineBox")
            && method.MethodInfo.MethodName == "MoveNext";

    /// <summary>
    /// Without the return check only the name suffix counts; with it the call must also return one
    /// value of ArrayByteType.
    /// </summary>
    public static bool IsAsyncStateMachineAttributeMethod(this MethodPair method, bool checkForReturnValue = true)
    {
        if (!checkForReturnValue)
        {
            return method.MethodInfo.MethodName.EndsWith(":[AsyncStateMachine]");
        }

        return method.MethodInfo.MethodName.EndsWith(":[AsyncStateMachine]")
            && method.Call.ReturnValue != null
            && method.Call.ReturnValue.ValueCount == 1
            && method.Call.ReturnValue.Type == VariableType.ArrayByteType;
    }

    /// <summary>
    /// These are plain prefix tests with no dot, so a class named SystemFoo also counts as system.
    /// </summary>
    public static bool IsSystem(this MethodPair method)
        => method.MethodInfo.ClassName.StartsWith("System")
            || method.MethodInfo.ClassName.StartsWith("Microsoft")
            || method.MethodInfo.ClassName.StartsWith("AspNetCore");
}
