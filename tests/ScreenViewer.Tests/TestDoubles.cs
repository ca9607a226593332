using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using ScreenViewer.Agent.Services;

namespace ScreenViewer.Tests;

/// <summary>The configuration in memory; like the real service it hands out copies.</summary>
internal sealed class MemoryConfig(AgentConfiguration initial) : IAgentConfigurationService
{
    public AgentConfiguration Current { get; private set; } = initial;
    public ConcurrentQueue<AgentConfiguration> Saved { get; } = new();
    public int Loads { get; private set; }

    public Task LoadConfigurationAsync() { Loads++; return Task.CompletedTask; }
    public AgentConfiguration GetConfiguration() => Copy(Current);
    public Task SaveConfigurationAsync(AgentConfiguration config)
    {
        Saved.Enqueue(Copy(config));
        Current = Copy(config);
        return Task.CompletedTask;
    }
    public Task<string> GetMachineGuidAsync() => Task.FromResult("test-machine");
    public Task<string> GetTpmUniqueIdAsync() => Task.FromResult(string.Empty);

    private static AgentConfiguration Copy(AgentConfiguration c) =>
        JsonSerializer.Deserialize<AgentConfiguration>(JsonSerializer.Serialize(c))!;
}

/// <summary>Records every call; answers from <see cref="Returns"/> or with defaults; keeps event handlers.</summary>
public class Fake<T> : DispatchProxy where T : class
{
    private readonly ConcurrentDictionary<string, Delegate?> _events = new();
    public ConcurrentQueue<(string Method, object?[] Args)> Calls { get; } = new();
    public ConcurrentDictionary<string, Func<object?[], object?>> Returns { get; } = new();
    public T Object => (T)(object)this;

    public static Fake<T> Create() => (Fake<T>)(object)DispatchProxy.Create<T, Fake<T>>();

    public int Count(string method) => Calls.Count(c => c.Method == method);

    public object?[] Single(string method) => Assert.Single(Calls, c => c.Method == method).Args;

    public Task RaiseAsync<TArg>(string evt, TArg arg) =>
        _events.TryGetValue(evt, out var d) && d is Func<TArg, Task> handler ? handler(arg) : Task.CompletedTask;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        args ??= [];
        var name = method!.Name;
        if (name.StartsWith("add_") || name.StartsWith("remove_"))
        {
            var evt = name[(name.IndexOf('_') + 1)..];
            _events.AddOrUpdate(evt, _ => (Delegate)args[0]!, (_, d) => name[0] == 'a'
                ? Delegate.Combine(d, (Delegate)args[0]!)
                : Delegate.Remove(d, (Delegate)args[0]!));
            return null;
        }

        Calls.Enqueue((name, args));
        if (Returns.TryGetValue(name, out var answer)) return answer(args);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
