/*
 * Supplies an access token asynchronously and can discard the current token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IAgentTokenProvider
{
    Task<string> GetAccessTokenAsync(CancellationToken ct = default);

    void Invalidate();
}
