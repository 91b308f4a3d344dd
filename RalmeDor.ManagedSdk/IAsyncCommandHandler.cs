/*
 * Contract for running commands asynchronously; IsAsyncCommand's default body reports every
 * command id as asynchronous unless overridden.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RalmeDor.ManagedSdk
{
  public interface IAsyncCommandHandler
  {
    bool IsAsyncCommand(string commandId) => true;
    Task ExecuteCommandAsync(
      string commandId,
      IAsyncCommandContext context,
      CancellationToken cancellationToken);
  }
}
