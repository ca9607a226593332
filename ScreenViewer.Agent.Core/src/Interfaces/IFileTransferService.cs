/*
 * Receives files through begin, chunk, complete and cancel calls that are keyed by transfer id,
 * and also uploads or downloads single files, returning a bool result.
 */
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IFileTransferService
{
	Task BeginIncomingAsync(FileTransferRequest request);
	Task HandleIncomingChunkAsync(FileTransferChunk chunk);
	Task CompleteIncomingAsync(string transferId);
	Task CancelIncomingAsync(string transferId);
	/// <summary>
	/// This method is synchronous and takes no id, unlike the cancel method for a single transfer.
	/// </summary>
	void AbortIncomingTransfers();
	Task<bool> UploadFileAsync(string localPath, string remotePath);
	Task<bool> DownloadFileAsync(string remotePath, string localPath);
}
