/*
 * Background live blacklist task, run with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Mindscape.Elrolix.Agent.Services.Blacklist;

public interface ILiveBlacklistWorker
{
    Task Execute(CancellationToken token);
}
