// Stand-in for the ScreenViewer broker (an outside server), not part of the product.
// Standalone: dotnet run --project stubs/broker -- --urls http://127.0.0.1:5080 [--provisioning-key KEY]
namespace ScreenViewer.BrokerStub;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var url = ArgValue(args, "--urls") ?? "http://127.0.0.1:5080";
        await using var broker = await BrokerStub.StartAsync(url);
        var key = ArgValue(args, "--provisioning-key");
        if (key is not null) broker.AddProvisioningKey(key);
        Console.WriteLine($"Broker stand-in listening on {broker.BaseUrl} (provisioning key: {key ?? BrokerStub.DefaultProvisioningKey}). Ctrl+C stops it.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }

    private static string? ArgValue(string[] args, string name)
    {
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
