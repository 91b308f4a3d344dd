/*
 * Implements the extension context's dialog, panel, clipboard, command and status calls as calls
 * into NativeExports.Services. Most methods validate their arguments before taking a native-call
 * lease from AcquireNativeCall, then pin their strings with fixed so the host receives pointer and
 * length pairs. Queries whose size is unknown share one retry pattern: start at
 * InitialServiceTextBufferCharacters, reallocate to the size the host reports on BufferTooSmall,
 * and give up after a fixed number of attempts as a value that kept changing. Host replies are
 * checked before use, and nonzero results go to ThrowServiceFailure or ThrowPanelActionFailure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

/// <summary>
/// Panels, dialogs, clipboard, user commands, status and command-state refresh, each a call into
/// the host's service table under the context's native-call lease.
/// </summary>
internal sealed partial class NativeExtensionContext
{
    /// <summary>
    /// One text query that reports the characters it needs and whether a value exists; the caller
    /// retries with a larger buffer after BufferTooSmall.
    /// </summary>
    private unsafe delegate int NativeTextQuery(
        nint callContext,
        char* buffer,
        int capacity,
        int* requiredLength,
        int* available);

    public unsafe void ShowMessage(string title, string message)
    {
        // Nulls and over-long texts are rejected before any lease is taken.
        ValidateDialogText(title, message);
        using var lease = AcquireNativeCall();
        fixed (char* titlePointer = title)
        fixed (char* messagePointer = message)
        {
            // This overload has no answer to read; only a nonzero result matters.
            ThrowServiceFailure("message", NativeExports.Services.ShowMessage(
                lease.CallContext, titlePointer, title.Length, messagePointer, message.Length));
        }
    }

    public unsafe MessageDialogResult ShowMessage(MessageDialogOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ValidateDialogText(options.Title, options.Message);
        // The buttons are listed in display order, so DefaultButton indexes this array and the
        // host's answer must be one of them.
        MessageDialogResult[] buttons = options.Buttons switch
        {
            MessageDialogButtons.Ok => [MessageDialogResult.Ok],
            MessageDialogButtons.OkCancel => [MessageDialogResult.Ok, MessageDialogResult.Cancel],
            MessageDialogButtons.YesNo => [MessageDialogResult.Yes, MessageDialogResult.No],
            MessageDialogButtons.YesNoCancel =>
                [MessageDialogResult.Yes, MessageDialogResult.No, MessageDialogResult.Cancel],
            _ => throw new ArgumentOutOfRangeException(nameof(options), "The message buttons are not supported."),
        };
        // DefaultButton must index the buttons array. For example, YesNo has two entries, so 0 and
        // 1 pass and 2 throws.
        if (!Enum.IsDefined(options.Severity) || options.DefaultButton < 0 ||
            options.DefaultButton >= buttons.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The message severity or default button is not supported.");
        }

        // Style: buttons in bits 0-3, severity in bits 4-7, default button index in bits 8-11.
        var style = (uint)options.Buttons | (uint)options.Severity << 4 | (uint)options.DefaultButton << 8;
        var answer = 0;
        // The lease covers only the native call; the answer is checked after it is released.
        using (var lease = AcquireNativeCall())
        {
            fixed (char* titlePointer = options.Title)
            fixed (char* messagePointer = options.Message)
            {
                ThrowServiceFailure("message box", NativeExports.Services.ShowMessageBox(
                    lease.CallContext,
                    titlePointer,
                    options.Title.Length,
                    messagePointer,
                    options.Message.Length,
                    style,
                    &answer));
            }
        }

        // The answer must be a button that was shown. For example, an OkCancel dialog that reports
        // Yes throws.
        if (!buttons.Contains((MessageDialogResult)answer))
            throw new InvalidOperationException("Native message box returned a button it did not show.");
        return (MessageDialogResult)answer;
    }

    public unsafe bool Confirm(string title, string message)
    {
        ValidateDialogText(title, message);
        var confirmed = 0;
        using (var lease = AcquireNativeCall())
        {
            fixed (char* titlePointer = title)
            fixed (char* messagePointer = message)
            {
                ThrowServiceFailure("confirmation", NativeExports.Services.Confirm(
                    lease.CallContext, titlePointer, title.Length, messagePointer, message.Length, &confirmed));
            }
        }

        // A reply other than 0 or 1 is rejected before it becomes a bool.
        ValidateBooleanMetadata(confirmed, "Native confirmation");
        return confirmed == 1;
    }

    public unsafe string? ShowFolderPicker(FolderPickerOptions? options = null)
    {
        // Null options fall back to defaults. Validation errors name the options parameter rather
        // than the individual property.
        options ??= new FolderPickerOptions();
        ValidateText(options.Title, MaximumDialogTitleCharacters, nameof(options));
        ValidateText(options.InitialDirectory, MaximumFileDialogPathCharacters, nameof(options));
        // The extra character leaves room for the terminator, which CopyNullTerminatedText reads
        // up to.
        var buffer = new char[MaximumFileDialogPathCharacters + 1];
        var selected = 0;
        using (var lease = AcquireNativeCall())
        {
            fixed (char* titlePointer = options.Title)
            fixed (char* directoryPointer = options.InitialDirectory)
            fixed (char* bufferPointer = buffer)
            {
                ThrowServiceFailure("folder picker", NativeExports.Services.ShowFolderPicker(
                    lease.CallContext,
                    titlePointer,
                    options.Title.Length,
                    directoryPointer,
                    options.InitialDirectory.Length,
                    bufferPointer,
                    buffer.Length,
                    &selected));
            }
        }

        ValidateBooleanMetadata(selected, "Native folder picker");
        // When nothing was selected the buffer is ignored and null is returned.
        return selected == 1 ? CopyNullTerminatedText(buffer, "folder picker") : null;
    }

    private unsafe string? ShowFileDialog(int kind, FileDialogOptions options)
    {
        ValidateText(options.DefaultExtension, MaximumFileDialogExtensionCharacters, nameof(options));
        ValidateText(options.Filter, MaximumFileDialogFilterCharacters, nameof(options));
        ValidateText(options.InitialDirectory, MaximumFileDialogPathCharacters, nameof(options));
        ValidateText(options.InitialFileName, MaximumFileDialogPathCharacters, nameof(options));
        // Each option contributes its own flag bit, and unset options add nothing.
        var flags = (options.HideReadOnly ? FileDialogHideReadOnly : 0) |
            (options.ConfirmOverwrite ? FileDialogOverwritePrompt : 0) |
            (options.AddAllFilesFilter ? FileDialogAddAllFiles : 0);
        var buffer = new char[MaximumFileDialogPathCharacters + 1];
        var selected = 0;
        using (var lease = AcquireNativeCall())
        {
            fixed (char* extensionPointer = options.DefaultExtension)
            fixed (char* filterPointer = options.Filter)
            fixed (char* directoryPointer = options.InitialDirectory)
            fixed (char* namePointer = options.InitialFileName)
            fixed (char* bufferPointer = buffer)
            {
                ThrowServiceFailure("file dialog", NativeExports.Services.ShowFileDialog(
                    lease.CallContext,
                    kind,
                    extensionPointer,
                    options.DefaultExtension.Length,
                    filterPointer,
                    options.Filter.Length,
                    directoryPointer,
                    options.InitialDirectory.Length,
                    namePointer,
                    options.InitialFileName.Length,
                    flags,
                    bufferPointer,
                    buffer.Length,
                    &selected));
            }
        }

        ValidateBooleanMetadata(selected, "Native file dialog");
        return selected == 1 ? CopyNullTerminatedText(buffer, "file dialog") : null;
    }

    private unsafe string? ShowTextPrompt(TextPromptOptions options, bool password)
    {
        ArgumentNullException.ThrowIfNull(options);
        ValidateDialogText(options.Title, options.Prompt);
        // MaximumLength must lie between 1 and MaximumPromptResultCharacters. The initial value is
        // checked against it, so a prompt never starts with more text than it can return.
        if (options.MaximumLength is < 1 or > MaximumPromptResultCharacters)
            throw new ArgumentOutOfRangeException(nameof(options), "The prompt's maximum length is out of range.");
        ValidateText(options.InitialValue, options.MaximumLength, nameof(options));
        ValidateText(options.CueBanner, MaximumDialogTitleCharacters, nameof(options));
        // The buffer holds MaximumLength characters and the terminator.
        var buffer = new char[options.MaximumLength + 1];
        var accepted = 0;
        using (var lease = AcquireNativeCall())
        {
            fixed (char* titlePointer = options.Title)
            fixed (char* promptPointer = options.Prompt)
            fixed (char* initialPointer = options.InitialValue)
            fixed (char* cuePointer = options.CueBanner)
            fixed (char* bufferPointer = buffer)
            {
                // The password mode travels as 1 or 0 in the second argument.
                ThrowServiceFailure("text prompt", NativeExports.Services.ShowTextPrompt(
                    lease.CallContext,
                    password ? 1 : 0,
                    titlePointer,
                    options.Title.Length,
                    promptPointer,
                    options.Prompt.Length,
                    initialPointer,
                    options.InitialValue.Length,
                    cuePointer,
                    options.CueBanner.Length,
                    bufferPointer,
                    buffer.Length,
                    &accepted));
            }
        }

        ValidateBooleanMetadata(accepted, "Native text prompt");
        return accepted == 1 ? CopyNullTerminatedText(buffer, "text prompt") : null;
    }

    private static void ValidateDialogText(string title, string message)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(message);
        ValidateText(title, MaximumDialogTitleCharacters, nameof(title));
        ValidateText(message, MaximumDialogMessageCharacters, nameof(message));
    }

    public unsafe PanelSnapshot GetSnapshot(PanelReference panel)
    {
        ValidatePanel(panel);
        // The item array keeps its fixed size across attempts; only the character buffer grows.
        var items = new NativePanelFileItemSnapshot[MaximumSelectedItems];
        var capacity = InitialServiceTextBufferCharacters;
        using var lease = AcquireNativeCall();
        for (var attempt = 0; attempt < MaximumCaptureAttempts; attempt++)
        {
            var characters = new char[capacity];
            // A fresh snapshot with Size set is built on each attempt, so no field carries over
            // from a refused call.
            var snapshot = new NativePanelSnapshot { Size = (uint)sizeof(NativePanelSnapshot) };
            int result;
            fixed (NativePanelFileItemSnapshot* itemPointer = items)
            fixed (char* characterPointer = characters)
            {
                result = NativeExports.Services.GetPanelSnapshot(
                    lease.CallContext,
                    (int)panel,
                    &snapshot,
                    itemPointer,
                    items.Length,
                    characterPointer,
                    characters.Length);
            }

            // Any result other than success or BufferTooSmall throws. The requirements are
            // validated in both cases, so RequiredCharacterCount is bounded before it sizes the
            // next buffer.
            if (result is not (0 or BufferTooSmall))
                ThrowPanelActionFailure("snapshot", result);
            ValidateSnapshotRequirements(snapshot, panel);
            if (result == 0)
                return ConvertSnapshot(snapshot, items, characters, panel);
            // BufferTooSmall must ask for more characters than were supplied; the requirement is
            // already bounded by MaximumSnapshotCharacters.
            if (snapshot.RequiredCharacterCount <= (uint)capacity)
            {
                throw new InvalidOperationException(
                    "Native panel snapshot reported BufferTooSmall for a buffer that was large enough.");
            }
            // For example, a report of 5000 characters after 2048 were given makes the next
            // attempt allocate 5000.
            capacity = (int)snapshot.RequiredCharacterCount;
        }

        throw new InvalidOperationException("Native panel snapshot kept changing while it was read.");
    }

    public unsafe IReadOnlyList<PanelTabSnapshot> GetTabs(PanelReference panel)
    {
        ValidatePanel(panel);
        // The tab array holds MaximumPanelTabs entries, so any tabCount that passes the check
        // below indexes inside it.
        var tabs = new NativePanelTabSnapshot[MaximumPanelTabs];
        var capacity = InitialServiceTextBufferCharacters;
        using var lease = AcquireNativeCall();
        for (var attempt = 0; attempt < MaximumCaptureAttempts; attempt++)
        {
            var characters = new char[capacity];
            int tabCount = 0, requiredCharacters = 0, result;
            fixed (NativePanelTabSnapshot* tabPointer = tabs)
            fixed (char* characterPointer = characters)
            {
                result = NativeExports.Services.GetPanelTabs(
                    lease.CallContext,
                    (int)panel,
                    tabPointer,
                    tabs.Length,
                    characterPointer,
                    characters.Length,
                    &tabCount,
                    &requiredCharacters);
            }

            if (result is not (0 or BufferTooSmall))
                ThrowPanelActionFailure("tab query", result);
            // Success must fit both buffers; BufferTooSmall must ask for more characters.
            if (tabCount is < 0 or > MaximumPanelTabs ||
                requiredCharacters < 0 || (uint)requiredCharacters > MaximumSnapshotCharacters ||
                (result == 0 ? requiredCharacters > capacity : requiredCharacters <= capacity))
            {
                throw new InvalidOperationException(
                    "Native panel tab metadata is invalid or exceeds the host limits.");
            }

            // The tab array is reused, and only the character buffer is reallocated to the
            // reported size.
            if (result == BufferTooSmall)
            {
                capacity = requiredCharacters;
                continue;
            }

            // Only the first tabCount entries are converted; the rest of the array is ignored.
            var snapshots = new PanelTabSnapshot[tabCount];
            for (var index = 0; index < snapshots.Length; index++)
                snapshots[index] = ConvertTab(tabs[index], characters);
            return Array.AsReadOnly(snapshots);
        }

        throw new InvalidOperationException("Native panel tabs kept changing while they were read.");
    }

    private static unsafe PanelTabSnapshot ConvertTab(NativePanelTabSnapshot tab, char[] characters)
    {
        // Rejects a Size smaller than the managed structure, any flag bit besides active and
        // locked, a side other than Left or Right, and an index at or beyond MaximumPanelTabs.
        if (tab.Size < (uint)sizeof(NativePanelTabSnapshot) ||
            (tab.Flags & ~(PanelTabActive | PanelTabLocked)) != 0 ||
            (PanelSide)tab.Side is not (PanelSide.Left or PanelSide.Right) ||
            tab.Index >= MaximumPanelTabs)
        {
            throw new InvalidOperationException("Native panel tab metadata is invalid.");
        }

        return new PanelTabSnapshot(
            (PanelSide)tab.Side,
            (int)tab.Index,
            ReadString(characters, tab.TitleOffset, tab.TitleLength),
            ReadString(characters, tab.PathOffset, tab.PathLength),
            (tab.Flags & PanelTabActive) != 0,
            (tab.Flags & PanelTabLocked) != 0);
    }

    public void Navigate(
        PanelReference panel,
        string path,
        string? focusItem = null,
        PanelNavigationMode mode = PanelNavigationMode.CurrentTab)
    {
        // The mode becomes the action flags, with CurrentTab sending 0.
        var flags = ValidateNavigation(path, focusItem, mode);
        RunPanelAction(panel, PanelActionNavigate, path, focusItem, flags, "navigation");
    }

    public unsafe void ShowPath(
        PanelSide side,
        string path,
        string? focusItem = null,
        PanelNavigationMode mode = PanelNavigationMode.CurrentTab)
    {
        // Unlike Navigate, this takes a side and calls ShowPanelPath instead of PanelAction.
        if (side is not (PanelSide.Left or PanelSide.Right))
            throw new ArgumentOutOfRangeException(nameof(side));
        var flags = ValidateNavigation(path, focusItem, mode);
        using var lease = AcquireNativeCall();
        fixed (char* pathPointer = path)
        fixed (char* focusPointer = focusItem)
        {
            ThrowPanelActionFailure("show path", NativeExports.Services.ShowPanelPath(
                lease.CallContext,
                (int)side,
                pathPointer,
                path.Length,
                focusPointer,
                focusItem?.Length ?? 0,
                flags));
        }
    }

    /// <summary>
    /// The path must be non-blank and within MaximumPanelPathCharacters. focusItem is optional and
    /// only length-checked. Any mode other than CurrentTab or NewTab throws.
    /// </summary>
    private static uint ValidateNavigation(string path, string? focusItem, PanelNavigationMode mode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ValidateText(path, MaximumPanelPathCharacters, nameof(path));
        if (focusItem is not null)
            ValidateText(focusItem, MaximumPanelPathCharacters, nameof(focusItem));
        return mode switch
        {
            PanelNavigationMode.CurrentTab => 0,
            PanelNavigationMode.NewTab => PanelActionNewTab,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
    }

    public void FocusItem(PanelReference panel, string itemName)
    {
        // Empty names are rejected but whitespace-only names are not.
        ArgumentException.ThrowIfNullOrEmpty(itemName);
        ValidateText(itemName, MaximumPanelPathCharacters, nameof(itemName));
        // The name goes in the item slot with a null path.
        RunPanelAction(panel, PanelActionFocusItem, null, itemName, 0, "focus");
    }

    private void RunSimplePanelAction(PanelReference panel, int action, string operation)
    {
        RunPanelAction(panel, action, null, null, 0, operation);
    }

    private void RunTabAction(PanelReference panel, int tabIndex, int action, string operation)
    {
        // The tab index travels in the action's flags argument.
        ArgumentOutOfRangeException.ThrowIfNegative(tabIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(tabIndex, MaximumPanelTabs);
        // For example, tab index 3 is sent as flags 3, and 0 through MaximumPanelTabs - 1 are
        // accepted.
        RunPanelAction(panel, action, null, null, (uint)tabIndex, operation);
    }

    private unsafe void RunPanelAction(
        PanelReference panel,
        int action,
        string? path,
        string? item,
        uint flags,
        string operation)
    {
        ValidatePanel(panel);
        using var lease = AcquireNativeCall();
        fixed (char* pathPointer = path)
        fixed (char* itemPointer = item)
        {
            // Null path or item strings pin to null pointers and are sent with length 0.
            ThrowPanelActionFailure(operation, NativeExports.Services.PanelAction(
                lease.CallContext,
                (int)panel,
                action,
                pathPointer,
                path?.Length ?? 0,
                itemPointer,
                item?.Length ?? 0,
                flags));
        }
    }

    private unsafe void SetSelection(
        PanelReference panel,
        IReadOnlyList<string> paths,
        uint mode,
        string operation)
    {
        ValidatePanel(panel);
        ArgumentNullException.ThrowIfNull(paths);
        // Copying to an array fixes the list once, so the packed text and the count sent with it
        // describe the same paths.
        var values = paths.ToArray();
        var packed = PackPaths(values, (int)MaximumSelectedItems, (int)MaximumSnapshotCharacters, nameof(paths));
        using var lease = AcquireNativeCall();
        fixed (char* pointer = packed)
        {
            ThrowPanelActionFailure(operation, NativeExports.Services.SetPanelSelection(
                lease.CallContext, (int)panel, mode, pointer, packed.Length, values.Length));
        }
    }

    /// <summary>
    /// Packs nonempty paths, each followed by a NUL, as the host and ConvertClipboardFiles read them.
    /// </summary>
    private static char[] PackPaths(string[] paths, int maximumCount, int maximumCharacters, string parameterName)
    {
        // The count is checked before any path, so an oversized list fails without reading its
        // contents.
        if (paths.Length > maximumCount)
            throw new ArgumentException($"At most {maximumCount} paths can be passed.", parameterName);
        var characterCount = 0;
        foreach (var path in paths)
        {
            ArgumentException.ThrowIfNullOrEmpty(path, parameterName);
            ValidateText(path, maximumCharacters, parameterName);
            // Each path costs its length plus one NUL. For example, ["a", "bc"] totals 5
            // characters and packs to "a\0bc\0". Checked arithmetic turns overflow into an
            // exception.
            characterCount = checked(characterCount + path.Length + 1);
            if (characterCount > maximumCharacters)
                throw new ArgumentException("The paths exceed the host size limit.", parameterName);
        }

        return string.Concat(paths.Select(path => path + '\0')).ToCharArray();
    }

    private unsafe string? GetPanelText(PanelReference panel, int kind, uint flags)
    {
        ValidatePanel(panel);
        // The lambda captures panel, kind and flags so GetPanelText fits the NativeTextQuery
        // shape.
        return QueryServiceText(
            (context, buffer, capacity, required, available) => NativeExports.Services.GetPanelText(
                context, (int)panel, kind, flags, buffer, capacity, required, available),
            MaximumPanelPathCharacters,
            MaximumCaptureAttempts,
            "panel text");
    }

    private unsafe string? QueryServiceText(
        NativeTextQuery query,
        int maximumLength,
        int attempts,
        string operation)
    {
        var capacity = InitialServiceTextBufferCharacters;
        // One lease is held across every attempt instead of one per try.
        using var lease = AcquireNativeCall();
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var buffer = new char[capacity];
            int requiredLength = 0, available = 0, result;
            fixed (char* pointer = buffer)
            {
                result = query(lease.CallContext, pointer, capacity, &requiredLength, &available);
            }

            // Metadata is validated before requiredLength is trusted, either as a string length or
            // as the next capacity.
            ValidateServiceTextMetadata(result, requiredLength, available, capacity, maximumLength);
            if (result == 0)
                return available == 1 ? new string(buffer, 0, requiredLength) : null;
            capacity = requiredLength;
        }

        throw new InvalidOperationException($"Native {operation} kept changing while it was read.");
    }

    public unsafe bool RunUserCommand(Guid commandId)
    {
        // The "D" format is the hyphenated 36-character form without braces.
        var text = commandId.ToString("D");
        var found = 0;
        using (var lease = AcquireNativeCall())
        {
            fixed (char* pointer = text)
            {
                ThrowServiceFailure("user command", NativeExports.Services.RunUserCommand(
                    lease.CallContext, pointer, text.Length, &found));
            }
        }

        // found reports whether the command existed; 0 returns false rather than throwing.
        ValidateBooleanMetadata(found, "Native user command");
        return found == 1;
    }

    unsafe void IClipboardService.SetText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        ValidateText(text, MaximumClipboardTextCharacters, nameof(text));
        using var lease = AcquireNativeCall();
        fixed (char* pointer = text)
        {
            ThrowServiceFailure("clipboard text", NativeExports.Services.SetClipboardText(
                lease.CallContext, pointer, text.Length));
        }
    }

    /// <summary>
    /// Uses the clipboard's own length limit and attempt count instead of the panel-text ones.
    /// </summary>
    unsafe string IClipboardService.GetText()
    {
        // No text on the clipboard reads as an empty string.
        return QueryServiceText(
            (context, buffer, capacity, required, available) => NativeExports.Services.GetClipboardText(
                context, buffer, capacity, required, available),
            MaximumClipboardTextCharacters,
            MaximumClipboardCaptureAttempts,
            "clipboard text") ?? string.Empty;
    }

    public unsafe IReadOnlyList<string> GetFiles()
    {
        var capacity = InitialServiceTextBufferCharacters;
        using var lease = AcquireNativeCall();
        for (var attempt = 0; attempt < MaximumClipboardCaptureAttempts; attempt++)
        {
            var characters = new char[capacity];
            int requiredCharacters = 0, pathCount = 0, result;
            fixed (char* pointer = characters)
            {
                result = NativeExports.Services.GetClipboardFiles(
                    lease.CallContext, pointer, capacity, &requiredCharacters, &pathCount);
            }

            // Validation runs before requiredCharacters is used either as a read length or as the
            // next capacity.
            ValidateClipboardFileMetadata(result, requiredCharacters, pathCount, capacity);
            if (result == 0)
                return ConvertClipboardFiles(characters, requiredCharacters, pathCount);
            capacity = requiredCharacters;
        }

        throw new InvalidOperationException("Native clipboard file list kept changing while it was read.");
    }

    public unsafe void SetFiles(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The enumerable is read once here, so a lazy sequence is not enumerated again for packing
        // and counting.
        var values = paths.ToArray();
        var packed = PackPaths(values, MaximumClipboardFiles, MaximumClipboardFileCharacters, nameof(paths));
        using var lease = AcquireNativeCall();
        fixed (char* pointer = packed)
        {
            ThrowServiceFailure("clipboard file list", NativeExports.Services.SetClipboardFiles(
                lease.CallContext, pointer, packed.Length, values.Length));
        }
    }

    public unsafe void RequestRefresh(string commandId)
    {
        // Only blank ids are rejected; no length limit is applied here.
        ArgumentException.ThrowIfNullOrWhiteSpace(commandId);
        using var lease = AcquireNativeCall();
        fixed (char* pointer = commandId)
        {
            ThrowServiceFailure("command-state refresh", NativeExports.Services.RequestCommandStateRefresh(
                lease.CallContext, pointer, commandId.Length));
        }
    }

    unsafe void IStatusService.SetText(string text)
    {
        // Null is rejected but empty text is passed through, and no length limit is applied here.
        ArgumentNullException.ThrowIfNull(text);
        using var lease = AcquireNativeCall();
        fixed (char* pointer = text)
        {
            ThrowServiceFailure("status text", NativeExports.Services.SetStatusText(
                lease.CallContext, pointer, text.Length));
        }
    }

    public unsafe void ShowInfoTip(string text, int durationMilliseconds = 3000)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The duration must be positive, so the uint cast below never changes its value.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(durationMilliseconds);
        using var lease = AcquireNativeCall();
        fixed (char* pointer = text)
        {
            ThrowServiceFailure("info tip", NativeExports.Services.ShowInfoTip(
                lease.CallContext, pointer, text.Length, (uint)durationMilliseconds));
        }
    }

    /// <summary>
    /// Zero is the only success code; any other value throws with the operation name and the raw
    /// result.
    /// </summary>
    private static void ThrowServiceFailure(string operation, int result)
    {
        if (result != 0)
        {
            throw new InvalidOperationException(
                $"Native {operation} failed with result {result}.");
        }
    }
}
