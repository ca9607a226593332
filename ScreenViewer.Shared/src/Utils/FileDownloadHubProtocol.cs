/*
 * Wraps another SignalR hub protocol and delegates every member to it. It steps in only when a
 * RequestDownloadFile or OnRequestDownloadFile invocation fails to bind. If that hub method takes
 * three strings, the same bytes are reparsed with a binder that declares two string parameters. A
 * two-argument result then becomes a three-argument invocation whose third argument is null.
 * EnableCompatibility rewrites every non-keyed IHubProtocol registration so the resolved protocol
 * is wrapped once.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.DependencyInjection;

namespace ScreenViewer.Shared.Utils;

public sealed class FileDownloadHubProtocol : IHubProtocol
{
    private readonly IHubProtocol inner;

    public FileDownloadHubProtocol(IHubProtocol inner) => this.inner = inner;

    public string Name => inner.Name;
    public int Version => inner.Version;
    public Microsoft.AspNetCore.Connections.TransferFormat TransferFormat =>
        inner.TransferFormat;
    public bool IsVersionSupported(int version) => inner.IsVersionSupported(version);
    public ReadOnlyMemory<byte> GetMessageBytes(HubMessage message) =>
        inner.GetMessageBytes(message);
    public void WriteMessage(HubMessage message, IBufferWriter<byte> output) =>
        inner.WriteMessage(message, output);

    public bool TryParseMessage(
        ref ReadOnlySequence<byte> input,
        IInvocationBinder binder,
        [NotNullWhen(true)] out HubMessage? message)
    {
        // ReadOnlySequence is a struct, so this copy keeps the start position after the inner
        // parse advances input past the message; the retry parses from the copy while input stays
        // advanced.
        var compatible = input;
        if (!inner.TryParseMessage(ref input, binder, out message))
            return false;
        // Successful parses and binding failures for any other target are returned unchanged.
        if (message is not InvocationBindingFailureMessage failure ||
            failure.Target is not ("RequestDownloadFile" or "OnRequestDownloadFile"))
        {
            return true;
        }

        IReadOnlyList<Type> parameterTypes;
        // If the binder cannot describe the target, the original failure message is returned as
        // is.
        try { parameterTypes = binder.GetParameterTypes(failure.Target); }
        catch { return true; }
        // Only a hub method with exactly three string parameters qualifies; any other signature
        // keeps the original failure.
        if (parameterTypes.Count != 3 || parameterTypes.Any(t => t != typeof(string)))
            return true;

        // The retry succeeds only when the client sent two arguments. If it fails or yields
        // anything but a two-argument invocation, the first failure message stands.
        if (!inner.TryParseMessage(ref compatible,
                new LegacyDownloadBinder(binder, failure.Target), out var parsed)) return true;
        if (parsed is not InvocationMessage invocation || invocation.Arguments.Length != 2) return true;
        // Invocation id, target, stream ids and headers are carried over while null is appended,
        // so the three-parameter method receives the call with a null third argument.
        message = new InvocationMessage(
            invocation.InvocationId,
            invocation.Target,
            [invocation.Arguments[0], invocation.Arguments[1], null],
            invocation.StreamIds) { Headers = invocation.Headers };
        return true;
    }

    /// <summary>
    /// Preserves the file download path for clients whose JSON hub argument
    /// array has two elements, which the three-argument endpoint rejects.
    /// </summary>
    public static void EnableCompatibility(IServiceCollection services)
    {
        // Replacing by index keeps each descriptor at its position and with its original lifetime.
        for (var i = 0; i < services.Count; i++)
        {
            var descriptor = services[i];
            if (descriptor.ServiceType != typeof(IHubProtocol) || descriptor.IsKeyedService)
            {
                continue;
            }
            services[i] = ServiceDescriptor.Describe(typeof(IHubProtocol),
                provider =>
                {
                    // The wrapped protocol comes from the original descriptor: its instance if
                    // set, otherwise its factory, otherwise its implementation type built through
                    // ActivatorUtilities.
                    var existing = (IHubProtocol?)(descriptor.ImplementationInstance ??
                        descriptor.ImplementationFactory?.Invoke(provider) ??
                        ActivatorUtilities.CreateInstance(provider, descriptor.ImplementationType!));
                    // A protocol that is already a FileDownloadHubProtocol is returned as is, so
                    // calling EnableCompatibility twice does not stack wrappers.
                    return existing as FileDownloadHubProtocol ?? new FileDownloadHubProtocol(existing!);
                }, descriptor.Lifetime);
        }
    }

    /// <summary>
    /// Used only for the retry parse: it overrides the parameter list of the one target and
    /// forwards every other lookup.
    /// </summary>
    private sealed class LegacyDownloadBinder : IInvocationBinder
    {
        private readonly IInvocationBinder inner;
        private readonly string target;
        public LegacyDownloadBinder(IInvocationBinder binder, string target)
        {
            inner = binder;
            this.target = target;
        }
        public IReadOnlyList<Type> GetParameterTypes(string name) =>
            name == target ? [typeof(string), typeof(string)] : inner.GetParameterTypes(name);
        public Type GetReturnType(string invocationId) => inner.GetReturnType(invocationId);
        public Type GetStreamItemType(string streamId) => inner.GetStreamItemType(streamId);
        public string? GetTarget(ReadOnlySpan<byte> utf8Bytes) => inner.GetTarget(utf8Bytes);
    }
}
