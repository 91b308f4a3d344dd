/*
 * Interface for running callbacks that receive an IExtensionContext; implementers supply four
 * members, and the generic overloads build on Invoke and InvokeAsync by capturing the callback's
 * return value.
 */
using System;
using System.Threading.Tasks;

namespace RalmeDor.ManagedSdk
{
  public interface IUiDispatcher
  {
    bool CheckAccess();
    void Post(Action<IExtensionContext> callback);
    void Invoke(Action<IExtensionContext> callback);
    Task InvokeAsync(Action<IExtensionContext> callback);

    T Invoke<T>(Func<IExtensionContext, T> callback)
    {
      ArgumentNullException.ThrowIfNull(callback);
      var result = default(T);
      // The lambda writes into the captured local, so the value returned is only correct if Invoke
      // runs the callback before returning.
      this.Invoke(context => { result = callback(context); });
      return result!;
    }

    async Task<T> InvokeAsync<T>(Func<IExtensionContext, T> callback)
    {
      ArgumentNullException.ThrowIfNull(callback);
      var result = default(T);
      // Because of ConfigureAwait(false), the continuation that reads result may resume on any
      // thread.
      await this.InvokeAsync(context => { result = callback(context); })
        .ConfigureAwait(false);
      return result!;
    }
  }
}
