/*
 * Loads each extension into its own collectible load context and resolves its managed and native
 * dependencies through a resolver built from the extension's path. The one exception is the SDK
 * assembly, which always resolves to the host's already-loaded copy. A separate static check
 * compares the SDK version an assembly references with the host's version and rejects it with a
 * FileLoadException when they don't fit.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using SharedSdk = RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

internal sealed class ExtensionLoadContext : AssemblyLoadContext
{
    private const string SharedSdkAssemblyName = "RalmeDor.ManagedSdk";
    /// <summary>
    /// The host's SDK assembly, returned for every SDK request so that all contexts share its
    /// types.
    /// </summary>
    private static readonly Assembly SharedSdkAssembly = typeof(SharedSdk.IApplicationExtension).Assembly;
    private readonly AssemblyDependencyResolver _resolver;

    /// <summary>
    /// The context name embeds the extension's file name, and being collectible lets the context be
    /// unloaded.
    /// </summary>
    public ExtensionLoadContext(string extensionAssemblyPath)
        : base($"RalmeDor.ManagedExtension:{Path.GetFileNameWithoutExtension(extensionAssemblyPath)}",
            isCollectible: true)
    {
        _resolver = new AssemblyDependencyResolver(extensionAssemblyPath);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // All managed components must share one SDK contract type identity. If a component
        // also redistributes the SDK in its own context, IApplicationExtension from one SDK
        // copy would not implement another copy's interface and the component would be
        // rejected even though every method signature is identical.
        if (string.Equals(assemblyName.Name, SharedSdkAssemblyName, StringComparison.OrdinalIgnoreCase))
            return SharedSdkAssembly;

        // Returning null lets the runtime fall back to default-context resolution.
        var dependencyPath = _resolver.ResolveAssemblyToPath(assemblyName);
        return dependencyPath is null ? null : LoadFromAssemblyPath(dependencyPath);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var dependencyPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // IntPtr.Zero likewise defers to the runtime's default native probing.
        return dependencyPath is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(dependencyPath);
    }

    internal static void ValidateSharedSdkReference(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        var reference = assembly.GetReferencedAssemblies()
            .FirstOrDefault(reference =>
                string.Equals(reference.Name, SharedSdkAssemblyName, StringComparison.OrdinalIgnoreCase));
        if (reference is null)
        {
            throw new FileLoadException(
                $"{assembly.GetName().Name} does not reference {SharedSdkAssemblyName}.");
        }

        // Missing versions compare as 0.0.
        var required = reference.Version ?? new Version(0, 0);
        var provided = SharedSdkAssembly.GetName().Version ?? new Version(0, 0);
        // Against a provided 2.5, a required 2.3 passes, while 2.6 or 1.0 fails.
        if (required.Major != provided.Major || required > provided)
        {
            throw new FileLoadException(
                $"{assembly.GetName().Name} requires {SharedSdkAssemblyName} {required}, " +
                $"but the deployed managed host provides {provided}. Rebuild and redeploy " +
                "the complete managed host before loading this component.");
        }
    }
}
