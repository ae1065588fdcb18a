using System.Reflection;

namespace SytaRio.Tests.Ai;

/// <summary>
/// An interface stand-in for a test: members the test names answer through the given handlers
/// (by member name, property getters as "get_X"); any other call fails the test.
/// </summary>
public class Stub<T> : DispatchProxy where T : class
{
    private Dictionary<string, Func<object?[]?, object?>> _handlers = new();

    public static T Create(Dictionary<string, Func<object?[]?, object?>> handlers)
    {
        var proxy = DispatchProxy.Create<T, Stub<T>>();
        ((Stub<T>)(object)proxy)._handlers = handlers;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod is null)
            return null;
        if (_handlers.TryGetValue(targetMethod.Name, out var handler))
            return handler(args);
        if (targetMethod.Name.StartsWith("add_", StringComparison.Ordinal) || targetMethod.Name.StartsWith("remove_", StringComparison.Ordinal))
            return null;
        throw new InvalidOperationException($"{typeof(T).Name}.{targetMethod.Name} was not expected in this test.");
    }
}
