/*
 * Tracks one native file operation by id: awaiters read Completion, Complete supplies the result,
 * and cancellation reaches the instance only while still pending.
 */
using System.Threading.Tasks;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime
{
    internal sealed class NativeFileOperationTicket : IFileOperationTicket
    {
        private NativeExports.ManagedInstance _instance;
        /// <summary>
        /// Continuations run asynchronously, so awaiting code doesn't run inline on the thread
        /// calling Complete.
        /// </summary>
        private readonly TaskCompletionSource<FileOperationResult> _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public NativeFileOperationTicket(NativeExports.ManagedInstance instance, ulong id)
        {
            _instance = instance;
            Id = id;
        }

        public ulong Id { get; }
        public Task<FileOperationResult> Completion => _completion.Task;
        public bool IsCompleted => _completion.Task.IsCompleted;
        public bool RequestCancellation()
        {
            // Once completed, the instance isn't asked and this returns false.
            return !IsCompleted && _instance.RequestFileOperationCancellation(Id);
        }
        /// <summary>
        /// TrySetResult ignores any later completion instead of throwing.
        /// </summary>
        internal void Complete(FileOperationResult result) => _completion.TrySetResult(result);
    }
}
