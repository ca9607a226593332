using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Core.Services;

namespace ScreenViewer.Agent.Services;

public class FileTransferService : FileUploadReceiver
{
    public FileTransferService(
        ILogger<FileTransferService> logger,
        IServiceProvider serviceProvider,
        TimeProvider? transferClock = null)
        : base(
            logger,
            ResolveDestinationFolder,
            (method, info) => ReportToBrokerAsync(serviceProvider, method, info),
            transferClock)
    {
    }

    private static async Task ReportToBrokerAsync(IServiceProvider services, string method, object info)
    {
        var connection = services.GetService<IBrokerConnectionService>();
        var deviceId = services.GetService<IAgentConfigurationService>()?.GetConfiguration().ClientId;
        if (connection is not null && connection.IsConnected && !string.IsNullOrWhiteSpace(deviceId))
        {
            await connection.InvokeAsync(method, deviceId, info).ConfigureAwait(false);
        }
    }

    private static string GetDownloadsFolder()
    {
        var downloadsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        Directory.CreateDirectory(downloadsFolder);
        return downloadsFolder;
    }

    private static string ResolveDestinationFolder(string? requested)
    {
        var folder = (requested ?? string.Empty).Trim();
        while (folder.Length >= 2 &&
               ((folder[0] == '"' && folder[^1] == '"') ||
                (folder[0] == '\'' && folder[^1] == '\'')))
        {
            folder = folder[1..^1].Trim();
        }

        if (Uri.TryCreate(folder, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            folder = uri.LocalPath;
        }

        if (folder.StartsWith("::", StringComparison.OrdinalIgnoreCase))
        {
            var token = folder[2..].Trim().ToLowerInvariant();
            folder = token switch
            {
                "desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "downloads" => Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads"),
                _ => throw new InvalidDataException("Unknown destination folder token.")
            };
        }

        folder = Environment.ExpandEnvironmentVariables(folder);
        return string.IsNullOrWhiteSpace(folder) ? GetDownloadsFolder() : folder;
    }
}
