using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedPocSample;

/// <summary>
/// Demonstrates the host services.
/// Every method uses only public managed SDK operations.
/// </summary>
internal static class ManagedHostServiceExamples
{
    /// <summary>
    /// Maximum file size in bytes for a content preview, and the byte cap passed to ReadAllBytes.
    /// </summary>
    private const int PreviewLimit = 4_096;

    /// <summary>
    /// Uses the owning filesystem provider to retrieve metadata and a bounded local-file preview.
    /// Normal ZIP, FTP, SFTP, virtual, and plugin paths automatically use their own providers.
    /// </summary>
    /// <param name="context">The active RalmeDor extension context.</param>
    /// <param name="preferredPath">An explicit path, or <see langword="null" />.</param>
    /// <returns>Human-readable metadata and a short content preview.</returns>
    public static string InspectProviderItem(IExtensionContext context, string? preferredPath)
    {
        var path = preferredPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            // A blank or whitespace path falls back to the source panel's focused item.
            path = context.Panels.GetFocusedItem(PanelReference.Source);
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            return "Select an item in the workspace, or focus an item in the source panel, first.";
        }

        ProviderFileInfo? info = context.Files.GetInfo(path);
        if (info is null)
        {
            return $"The owning filesystem provider did not return metadata for:\n{path}";
        }

        string preview;
        if (info.IsDirectory)
        {
            preview = "Content preview: skipped for a directory.";
        }
        else if (info.Size > PreviewLimit)
        {
            preview = $"Content preview: skipped because the file exceeds the {PreviewLimit:N0}-byte sample limit.";
        }
        else
        {
            byte[] bytes = context.Files.ReadAllBytes(info.Path, PreviewLimit);
            // At most 64 bytes are shown, so the hex preview stays within 128 characters.
            int previewBytes = Math.Min(bytes.Length, 64);
            preview = previewBytes == 0
                ? "Content preview: empty file."
                : $"First {previewBytes} byte(s): {Convert.ToHexString(bytes.AsSpan(0, previewBytes))}";
        }

        return
            $"Provider metadata\n\n" +
            $"Path: {info.Path}\n" +
            $"Name: {info.Name}\n" +
            $"Size: {info.Size:N0} bytes\n" +
            $"Directory: {info.IsDirectory}\n" +
            $"Virtual: {info.IsVirtual}\n" +
            $"Remote: {info.IsRemote}\n" +
            $"Last written: {info.LastWriteTime?.ToLocalTime().ToString("G") ?? "(unavailable)"}\n\n" +
            preview;
    }

    /// <summary>
    /// Exercises typed filesystem notifications and direct metadata refresh in a private temporary child.
    /// </summary>
    /// <param name="context">The active RalmeDor extension context.</param>
    /// <returns>A human-readable result message.</returns>
    public static string RunFileSystemNotificationExample(IExtensionContext context)
    {
        // Track only a child directory that the managed sample creates and owns.
        // Never track the extension root's stable Data directory, and never track the parent of
        // this demonstration directory, because that could observe unrelated files.
        string root = Path.Combine(context.GetHostPaths().TemporaryDirectory, "FileSystemNotificationExample");
        Directory.CreateDirectory(root);

        // A fresh GUID name keeps repeated runs from colliding with files left by an earlier run.
        string name = Guid.NewGuid().ToString("N");
        string source = Path.Combine(root, $"notification-{name}.txt");
        string destination = Path.Combine(root, $"notification-{name}-renamed.txt");

        File.WriteAllText(source, "Created by the managed filesystem-notification sample.", Encoding.UTF8);
        // Each direct filesystem change is followed by its matching typed notification so the host
        // updates panels without rescanning the directory.
        context.FileChanges.Notify(new FileSystemChange(FileSystemChangeKind.Added, source));

        File.AppendAllText(source, Environment.NewLine + "Modified once.", Encoding.UTF8);
        context.FileChanges.Notify(new FileSystemChange(FileSystemChangeKind.Modified, source));

        File.Move(source, destination);
        // A rename is reported with both old and new paths, so the host can update the existing
        // entry.
        context.FileChanges.Notify(new FileSystemChange(FileSystemChangeKind.Renamed, source, destination));

        // Moving the write time back one second makes the metadata change visible, so RefreshPath
        // has something to pick up.
        File.SetLastWriteTimeUtc(destination, DateTime.UtcNow.AddSeconds(-1));
        context.FileChanges.RefreshPath(destination);
        File.Delete(destination);
        context.FileChanges.Notify(new FileSystemChange(FileSystemChangeKind.Removed, destination));

        context.Log(ExtensionLogLevel.Information, $"Managed notification sample reported Added, Modified, Renamed, and Removed for '{root}'.");
        return
            $"Created, modified, renamed, and removed one file in the extension's private temporary directory." +
            $"\n\nThe sample reported each typed change and refreshed one direct metadata update without redundant rescans.";
    }

    /// <summary>
    /// Saves a copied textual report through a host-owned dialog. Cancellation is a successful no-op.
    /// </summary>
    /// <param name="context">The active RalmeDor extension context.</param>
    /// <param name="report">The text to save.</param>
    /// <returns>A status message for the command wizard.</returns>
    public static string ExportPanelReport(IExtensionContext context, string report)
    {
        HostPaths paths = context.GetHostPaths();
        Directory.CreateDirectory(paths.ExtensionDataDirectory);

        var options = new FileDialogOptions
        {
            DefaultExtension = "txt",
            Filter = "Text files (*.txt)|*.txt",
            InitialDirectory = paths.ExtensionDataDirectory,
            InitialFileName = "managed-panel-report.txt",
            ConfirmOverwrite = true,
        };

        string? path = context.Dialogs.ShowSaveFileDialog(options);
        // A null path means the dialog was cancelled, and nothing is written.
        if (path is null)
        {
            return "Panel report export was cancelled.";
        }

        // Checked before writing so the notification reports Modified for an overwrite and Added
        // for a new file.
        var alreadyExisted = File.Exists(path);
        File.WriteAllText(path, report, Encoding.UTF8);
        context.FileChanges.Notify(new FileSystemChange(
            alreadyExisted ? FileSystemChangeKind.Modified : FileSystemChangeKind.Added,
            path));
        context.Log(ExtensionLogLevel.Information, $"Managed panel report exported to '{path}'.");
        return $"Saved the copied panel report and notified RalmeDor:\n{path}";
    }

    /// <summary>
    /// Requests that Windows open the stable per-extension data directory.
    /// The host validates the path and launch complexity before invoking the Windows shell.
    /// </summary>
    public static string OpenExtensionDataDirectory(IExtensionContext context)
    {
        string root = context.GetHostPaths().ExtensionDataDirectory;
        Directory.CreateDirectory(root);

        bool accepted = context.Launcher.Open(root);
        context.Log(
            accepted ? ExtensionLogLevel.Information : ExtensionLogLevel.Warning,
            $"Managed launch-service sample requested '{root}'; accepted={accepted}.");

        return accepted
            ? $"Windows accepted the request to open:\n{root}"
            : $"Windows did not accept the request to open:\n{root}";
    }

    /// <summary>
    /// Starts a configured RalmeDor User Command by its stable GUID.
    /// The GUID can be copied from the Configuration > User commands page's Copy GUID button.
    /// </summary>
    public static string RunConfiguredUserCommand(IExtensionContext context)
    {
        string? value = context.Dialogs.PromptText(new TextPromptOptions
        {
            Title = "Run configured User Command",
            Prompt = "Enter the stable GUID of an existing RalmeDor User Command",
            CueBanner = "00000000-0000-0000-0000-000000000000",
            MaximumLength = 64,
        });
        if (value is null)
        {
            return "User Command execution was cancelled.";
        }

        // Surrounding whitespace is ignored, and an all-zero GUID is rejected alongside
        // unparseable text.
        if (!Guid.TryParse(value.Trim(), out Guid identifier) || identifier == Guid.Empty)
        {
            return "The entered value is not a non-empty GUID.";
        }

        bool started = context.UserCommands.RunUserCommand(identifier);
        context.Log(
            started ? ExtensionLogLevel.Information : ExtensionLogLevel.Warning,
            $"Managed User Command sample requested '{identifier:D}'; started={started}.");

        return started
            ? $"Started User Command {identifier:D}."
            : $"No configured User Command was found for {identifier:D}.";
    }

    /// <summary>
    /// Exercises the host-service callbacks with fixed paths. It runs only in native smoke mode,
    /// never for an ordinary user command invocation.
    /// </summary>
    internal static void VerifyNativeSmokeExamples(IExtensionContext context)
    {
        const string itemPath = "C:\\Source\\focus.txt";

        string inspection = ManagedHostServiceExamples.InspectProviderItem(context, itemPath);
        // The smoke check expects the provider to return known content for this fixed path and
        // fails loudly when the hex preview lacks it.
        if (!inspection.Contains("706F63", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The provider-inspection example did not return the expected smoke content.");
        }

        context.FileChanges.Notify(new FileSystemChange(
            FileSystemChangeKind.Added,
            @"C:\RalmeDor\Temp\ManagedSample\FileSystemNotificationExample\notification-smoke.txt"));
        context.FileChanges.Notify(new FileSystemChange(
            FileSystemChangeKind.Modified,
            @"C:\RalmeDor\Temp\ManagedSample\FileSystemNotificationExample\notification-smoke.txt"));
        context.FileChanges.Notify(new FileSystemChange(
            FileSystemChangeKind.Renamed,
            @"C:\RalmeDor\Temp\ManagedSample\FileSystemNotificationExample\notification-smoke.txt",
            @"C:\RalmeDor\Temp\ManagedSample\FileSystemNotificationExample\notification-smoke-renamed.txt"));
        context.FileChanges.RefreshPath(
            @"C:\RalmeDor\Temp\ManagedSample\FileSystemNotificationExample\notification-smoke-renamed.txt");
        context.FileChanges.Notify(new FileSystemChange(
            FileSystemChangeKind.Removed,
            @"C:\RalmeDor\Temp\ManagedSample\FileSystemNotificationExample\notification-smoke-renamed.txt"));
        context.FileChanges.RescanPath(
            @"C:\RalmeDor\Temp\ManagedSample\FileSystemNotificationExample\rescan-smoke");

        context.Log(ExtensionLogLevel.Information, "Managed workspace provider and filesystem-notification examples passed native smoke execution.");
    }

    /// <summary>
    /// Creates sample-owned source data, performs actual copy, rename, move, and delete operations
    /// through RalmeDor's file-operation engine, and keeps the extension's tracked UI task alive
    /// until every typed result is observed and accounted for.
    /// </summary>
    /// <param name="ui">The UI-thread dispatcher used for UI-thread-only host service calls.</param>
    /// <param name="reportStatus">Receives concise workflow status text. It may be invoked off the UI thread.</param>
    /// <returns>A task that completes when the background workflow finishes.</returns>
    public static Task StartSampleOwnedFileOperationWorkflow(IUiDispatcher ui, Action<string> reportStatus)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(reportStatus);

        FileOperationWorkflow? workflow = null;
        IExtensionLifetime? lifetime = null;
        // Paths, temporary files and the copy submission are created on the UI thread because the
        // context is only used through the dispatcher; the results leave the callback through the
        // captured locals.
        ui.Invoke(context =>
        {
            string root = Path.Combine(
                context.GetHostPaths().TemporaryDirectory,
                "FileOperationExample",
                Guid.NewGuid().ToString("N"));
            string source = Path.Combine(root, "source");
            string copyDestination = Path.Combine(root, "copy");
            string moveDestination = Path.Combine(root, "move");
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(copyDestination);
            Directory.CreateDirectory(moveDestination);

            string sourceFile = Path.Combine(source, "managed-operation-sample.txt");
            File.WriteAllText(
                sourceFile,
                "This sample-owned file is copied, renamed, moved, and deleted through RalmeDor.",
                Encoding.UTF8);
            context.FileChanges.Notify(new FileSystemChange(FileSystemChangeKind.Added, sourceFile));

            ProviderFileInfo sourceInfo = context.Files.GetInfo(sourceFile)
                ?? throw new InvalidOperationException("The host could not resolve the sample-owned source file.");
            byte[] contents = context.Files.ReadAllBytes(sourceInfo.Path, PreviewLimit);
            context.Log(
                ExtensionLogLevel.Information,
                $"Managed file-operation workflow created and read {contents.Length} byte(s) from '{sourceInfo.Path}'.");

            IFileOperationTicket copyTicket = context.FileOperations.Copy(new[] { sourceFile }, copyDestination);
            workflow = new FileOperationWorkflow(
                root,
                sourceFile,
                Path.Combine(copyDestination, Path.GetFileName(sourceFile)),
                Path.Combine(copyDestination, "managed-operation-renamed.txt"),
                Path.Combine(moveDestination, "managed-operation-renamed.txt"),
                copyTicket);
            lifetime = context.Lifetime;
            context.Log(ExtensionLogLevel.Information, $"Managed file-operation workflow submitted copy ticket {copyTicket.Id}.");
        });

        // ui.Invoke is expected to run the callback synchronously, so both locals must be set by
        // now; a null means the callback did not run.
        FileOperationWorkflow capturedWorkflow = workflow ?? throw new InvalidOperationException("The file-operation workflow was not initialized.");
        IExtensionLifetime capturedLifetime = lifetime ?? throw new InvalidOperationException("The extension lifetime was not available.");
        // The copy ticket was already submitted inside the UI callback, so the background task
        // name reuses its id; the workflow awaits that ticket rather than starting a new copy.
        return capturedLifetime.RunBackgroundTask($"sample-file-operation-{capturedWorkflow.CopyTicket.Id}", cancellationToken =>
            RunFileOperationWorkflowAsync(capturedWorkflow, ui, capturedLifetime.Logger, reportStatus, cancellationToken));
    }

    /// <summary>
    /// Creates one host-owned indeterminate progress window on the UI thread and updates it from a
    /// background task. The delegate is invoked only when managed disposal is requested; a window close
    /// request is treated as the host's cancellation request.
    /// </summary>
    /// <param name="ui">The UI-thread dispatcher used to create the progress window.</param>
    /// <param name="reportStatus">Receives the task's final status on a background thread.</param>
    /// <returns>A task that completes when the background work returns.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="ui" /> or <paramref name="reportStatus" /> is <see langword="null" />.</exception>
    public static Task StartBackgroundProgressExample(IUiDispatcher ui, Action<string> reportStatus)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(reportStatus);

        IExtensionLifetime? lifetime = null;
        IExtensionProgress? progress = null;
        ui.Invoke(context =>
        {
            lifetime = context.Lifetime;
            progress = lifetime.CreateProgress(new ExtensionProgressDefinition(
                "Managed background work",
                "Running a cancellable managed SDK sample",
                Maximum: 50,
                Unit: ExtensionProgressUnit.Items));
        });

        IExtensionLifetime capturedLifetime = lifetime
            ?? throw new InvalidOperationException("The extension lifetime was not available.");
        IExtensionProgress capturedProgress = progress
            ?? throw new InvalidOperationException("The host did not create the progress window.");

        // Ownership of the progress window passes to the background delegate only once
        // RunBackgroundTask accepts it; the catch below disposes it if registration throws.
        try
        {
            return capturedLifetime.RunBackgroundTask("sample-background-progress", async cancellationToken =>
            {
                try
                {
                    // Disposing here closes the host-owned window on both completion and
                    // cancellation, because the using block exits before either catch runs.
                    using (capturedProgress)
                    {
                        for (ulong item = 1; item <= 50; item++)
                        {
                            // Both sources are checked: the token covers extension shutdown, and
                            // the progress object covers the user closing the window.
                            cancellationToken.ThrowIfCancellationRequested();
                            capturedProgress.ThrowIfCancellationRequested();
                            capturedProgress.Report(item, $"Item {item}", "Running on a host-tracked background task");
                            // 50 items at 40 ms each gives about two seconds of visible progress;
                            // passing the token lets shutdown interrupt the delay.
                            await Task.Delay(40, cancellationToken).ConfigureAwait(false);
                        }
                    }

                    reportStatus("The tracked background task completed and disposed its host-owned progress window.");
                }
                catch (OperationCanceledException)
                {
                    reportStatus("The tracked background progress example was cancelled.");
                    // Rethrowing keeps the tracked task in the cancelled state after the status is
                    // reported.
                    throw;
                }
                catch (Exception error)
                {
                    reportStatus("The tracked background progress example failed: " + error.Message);
                    throw;
                }
            });
        }
        catch
        {
            // If task registration fails, the progress window has not yet been transferred to the
            // background task and must be owned by this observer path.
            capturedProgress.Dispose();
            throw;
        }
    }

    private static async Task RunFileOperationWorkflowAsync(
        FileOperationWorkflow workflow,
        IUiDispatcher ui,
        IExtensionLogger logger,
        Action<string> reportStatus,
        CancellationToken cancellationToken)
    {
        try
        {
            reportStatus("Waiting for the sample copy operation.");
            await RequireSuccessAsync("Copy", workflow.CopyTicket, logger, cancellationToken).ConfigureAwait(false);

            // Each follow-up operation is started on the UI thread but awaited on the background
            // task, so the UI thread is never blocked while an operation runs.
            IFileOperationTicket renameTicket = StartOperation(ui, context => context.FileOperations.Rename(new[]
            {
                new FileRenameRequest(workflow.CopiedPath, Path.GetFileName(workflow.RenamedPath)),
            }));
            reportStatus("Copy completed; waiting for the sample rename operation.");
            await RequireSuccessAsync("Rename", renameTicket, logger, cancellationToken).ConfigureAwait(false);

            IFileOperationTicket moveTicket = StartOperation(ui, context =>
                context.FileOperations.Move(new[] { workflow.RenamedPath }, Path.GetDirectoryName(workflow.MovedPath)!));
            reportStatus("Rename completed; waiting for the sample move operation.");
            await RequireSuccessAsync("Move", moveTicket, logger, cancellationToken).ConfigureAwait(false);

            // The original source file is deleted too, which leaves the sample directories empty
            // for TryDeleteEmptyDirectories.
            IFileOperationTicket deleteTicket = StartOperation(ui, context => context.FileOperations.Delete(new[]
            {
                workflow.MovedPath,
                workflow.SourcePath,
            }));
            reportStatus("Move completed; waiting for the sample delete operation.");
            await RequireSuccessAsync("Delete", deleteTicket, logger, cancellationToken).ConfigureAwait(false);

            // The parent is captured before the workflow root is removed, because rescanning a
            // deleted root would have nothing to show.
            string survivingParent = Path.GetDirectoryName(workflow.RootDirectory)
                ?? throw new InvalidOperationException("The sample workflow root has no parent directory.");
            TryDeleteEmptyDirectories(workflow);

            // One rescan of the surviving parent replaces individual notifications for each
            // removed directory.
            ui.Invoke(context =>
            {
                context.FileChanges.RescanPath(survivingParent);
            });

            reportStatus("Copy, rename, move, and delete all completed through RalmeDor's file-operation engine.");
        }
        catch (OperationCanceledException)
        {
            reportStatus("The sample file-operation workflow was cancelled.");
            throw;
        }
        catch (Exception error)
        {
            reportStatus("The sample file-operation workflow failed: " + error.Message);
            throw;
        }
    }

    /// <summary>
    /// Runs the start delegate synchronously on the UI thread and returns its ticket, failing if
    /// the host returned none.
    /// </summary>
    private static IFileOperationTicket StartOperation(
        IUiDispatcher ui,
        Func<IExtensionContext, IFileOperationTicket> start)
    {
        IFileOperationTicket? ticket = null;
        ui.Invoke(context => ticket = start(context));
        return ticket ?? throw new InvalidOperationException("The host did not return a file-operation ticket.");
    }

    // The operation callee owns destination collisions, retries,
    // permissions, cross-volume moves, recycle-bin behavior, and deletion policy.
    private static async Task RequireSuccessAsync(
        string operationName,
        IFileOperationTicket ticket,
        IExtensionLogger logger,
        CancellationToken cancellationToken)
    {
        // Cancelling the tracked task forwards a cancellation request to the host operation; the
        // registration is disposed once the ticket completes so a later cancellation does not
        // touch a finished ticket.
        using var registration = cancellationToken.Register(() => ticket.RequestCancellation());
        FileOperationResult result = await ticket.Completion.ConfigureAwait(false);
        logger.Log(
            result.Outcome == FileOperationOutcome.Succeeded ? ExtensionLogLevel.Information : ExtensionLogLevel.Warning,
            $"Managed sample {operationName.ToLowerInvariant()} ticket {ticket.Id} completed as {result.Outcome} " +
            $"(error {result.ErrorCode}).");

        // A token cancelled while the ticket still finished is reported as cancellation, not as
        // the ticket's outcome, so the workflow stops before submitting the next operation.
        cancellationToken.ThrowIfCancellationRequested();
        // A host-side cancellation, such as the user cancelling the operation, surfaces as
        // OperationCanceledException so callers handle it like token cancellation.
        if (result.Outcome == FileOperationOutcome.Canceled)
        {
            throw new OperationCanceledException($"{operationName} was cancelled.");
        }

        // Any outcome other than Succeeded, including future outcome values, fails the workflow
        // with the host's error code in the message.
        if (result.Outcome != FileOperationOutcome.Succeeded)
        {
            throw new InvalidOperationException(
                $"{operationName} completed as {result.Outcome} (error {result.ErrorCode}).");
        }
    }

    /// <summary>
    /// Only empty directories are removed, child directories first and the root last, so any
    /// leftover file keeps its directories in place.
    /// </summary>
    private static void TryDeleteEmptyDirectories(FileOperationWorkflow workflow)
    {
        string?[] directories =
        {
            Path.GetDirectoryName(workflow.SourcePath),
            Path.GetDirectoryName(workflow.CopiedPath),
            Path.GetDirectoryName(workflow.MovedPath),
            workflow.RootDirectory,
        };

        foreach (string? directory in directories)
        {
            try
            {
                // Every entry is non-null because each path comes from Path.Combine under the
                // root.
                Directory.Delete(directory!, recursive: false);
            }
            catch (IOException)
            {
                // A non-empty sample directory is left for inspection.
            }
            catch (UnauthorizedAccessException)
            {
                // A locked sample directory is not considered a workflow failure.
            }
        }
    }

    private sealed record FileOperationWorkflow(
        string RootDirectory,
        string SourcePath,
        string CopiedPath,
        string RenamedPath,
        string MovedPath,
        IFileOperationTicket CopyTicket);
}
