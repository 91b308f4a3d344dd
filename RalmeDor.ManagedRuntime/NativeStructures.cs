/*
 * Declares the fixed binary records and the host-service table that managed code and the native
 * host share across the interop boundary. Every struct uses sequential layout, so field order
 * alone sets each offset, and each one opens with a uint Size. NativeHostServices is a table of
 * unmanaged stdcall function pointers, each taking an nint first; several entries take the other
 * structs by pointer, such as GetHostInformation, GetPanelSnapshot, GetVisualTheme and
 * DefineFileProperty. Text crosses either as a char* with a separate length or as offset and
 * length pairs into a shared character block, never as managed strings.
 */
using System.Runtime.InteropServices;

namespace RalmeDor.ManagedRuntime;

/// <summary>
/// With only 4-byte and 8-byte fields, the eight 32-bit fields sit at offsets 0 through 28 and
/// Capabilities at 32, for 40 bytes in all. Adding or moving a field shifts everything after it on
/// both sides of the boundary.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeHostInformation
{
    public uint Size;
    public uint BuildNumber;
    /// <summary>
    /// These are int rather than bool so the struct stays blittable and can be passed through the
    /// NativeHostInformation* that GetHostInformation takes.
    /// </summary>
    public int IsMainThread;
    public int IsShuttingDown;
    public uint ManagedApiVersionMajor;
    public uint ManagedApiVersionMinor;
    public uint ProcessArchitecture;
    public uint Flags;
    public ulong Capabilities;
}

/// <summary>
/// Fixed-layout services exchanged explicitly with the native host.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeHostServices
{
    /// <summary>
    /// Size and AbiVersion come first, so they keep offsets 0 and 4 whatever entries follow. The
    /// first function pointer then starts at offset 8, which is pointer-aligned on both 32-bit and
    /// 64-bit.
    /// </summary>
    public uint Size;
    public uint AbiVersion;
    /// <summary>
    /// An entry is found by its position alone, so inserting, removing or reordering one moves the
    /// offset of every later entry. Text goes in as a char* followed by its int length in UTF-16
    /// code units, as Log's pair shows. Log is the only entry with a void result; every other entry
    /// returns an int.
    /// </summary>
    public delegate* unmanaged[Stdcall]<nint, int, char*, int, void> Log;
    public delegate* unmanaged[Stdcall]<nint, int> BeginCommandRegistration;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, char*, int,
        char*, int, int, int, int> DefineCommand;
    public delegate* unmanaged[Stdcall]<nint, int, int> EndCommandRegistration;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, int>
        ShowMessage;
    public delegate* unmanaged[Stdcall]<nint, NativeHostInformation*, int>
        GetHostInformation;
    /// <summary>
    /// Pairs the two snapshot structs with a char* block. The offset and length fields inside those
    /// structs are positions in a character block rather than pointers.
    /// </summary>
    public delegate* unmanaged[Stdcall]<nint, int, NativePanelSnapshot*,
        NativePanelFileItemSnapshot*, int, char*, int, int> GetPanelSnapshot;
    public delegate* unmanaged[Stdcall]<nint, char*, int, byte*, int, int*,
        int*, int> ReadSettings;
    public delegate* unmanaged[Stdcall]<nint, char*, int, byte*, int, int>
        WriteSettings;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int*, int>
        DeleteSettings;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, int*, int>
        Confirm;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int>
        SetClipboardText;
    public delegate* unmanaged[Stdcall]<nint, ulong, int> PostUiWorkItem;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int,
        NativeKeyboardShortcut*, int, int> DefineGlobalKeyboardBinding;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int, int>
        DefineMenuPlacement;
    public delegate* unmanaged[Stdcall]<nint, int, int, char*, int, char*, int,
        uint, int> PanelAction;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int*, int>
        RunUserCommand;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, int*, int>
        TranslateText;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, char*, int,
        uint, uint, int> DefineCustomCommand;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, char*, int,
        char*, int, uint, int> DefineCustomCommandOption;
    public delegate* unmanaged[Stdcall]<nint, int, uint, char*, int, int>
        CompleteCustomCommand;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, uint,
        uint*, int, int> DefineScriptFunction;
    /// <summary>
    /// Takes two NativeScriptValue pointers and a char* block, the same split into values and
    /// characters that NativeScriptFunctionInvocation uses.
    /// </summary>
    public delegate* unmanaged[Stdcall]<nint, int, uint, NativeScriptValue*,
        NativeScriptValue*, uint, char*, uint, int> CompleteScriptFunction;
    public delegate* unmanaged[Stdcall]<nint, int> BeginFilePropertyRegistration;
    public delegate* unmanaged[Stdcall]<nint, NativeFilePropertyDefinition*, int>
        DefineFileProperty;
    public delegate* unmanaged[Stdcall]<nint, int, int>
        EndFilePropertyRegistration;
    public delegate* unmanaged[Stdcall]<nint, int*, int>
        IsFilePropertyCancellationRequested;
    public delegate* unmanaged[Stdcall]<nint, int, uint, long, double, char*, int,
        int> CompleteFileProperty;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int*, int> LaunchTarget;
    public delegate* unmanaged[Stdcall]<nint, int, int, int, char*, int, char*,
        int, int*, int> GetLanguageText;
    public delegate* unmanaged[Stdcall]<nint, int, int, char*, int, int, int>
        PutLanguageText;
    public delegate* unmanaged[Stdcall]<nint, int, int, uint, char*, int, int*,
        int*, int> GetPanelText;
    public delegate* unmanaged[Stdcall]<nint, int, char*, int, char*, int, uint,
        int> ShowPanelPath;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, char*, int,
        int, char*, int, int*, int*, int> ReadApplicationConfig;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, char*, int,
        int> WriteApplicationConfig;
    public delegate* unmanaged[Stdcall]<nint, int, uint, int*, int>
        ApplicationConfigState;
    public delegate* unmanaged[Stdcall]<nint, int, int, char*, int, char*, int,
        void*, int, int*, uint*, int*, int> ReadSessionConfig;
    public delegate* unmanaged[Stdcall]<nint, int, int, char*, int, char*, int,
        void*, int, uint, int> WriteSessionConfig;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int*, int>
        ClearSessionConfig;
    public delegate* unmanaged[Stdcall]<nint, int, char*, int, char*, int, char*,
        int, char*, int, uint, char*, int, int*, int> ShowFileDialog;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int*, int*, int>
        GetClipboardFiles;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int, int>
        SetClipboardFiles;
    public delegate* unmanaged[Stdcall]<nint, int, char*, int, char*, int, char*,
        int, char*, int, char*, int, int*, int> ShowTextPrompt;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, char*, int,
        int*, int> ShowFolderPicker;
    public delegate* unmanaged[Stdcall]<nint, nint*, int> GetWindowOwner;
    public delegate* unmanaged[Stdcall]<nint, nint, int> RegisterWindow;
    public delegate* unmanaged[Stdcall]<nint, nint, int> UnregisterWindow;
    public delegate* unmanaged[Stdcall]<nint, int, char*, int, int*, int>
        GetHostPath;
    public delegate* unmanaged[Stdcall]<nint, char*, int, uint, char*, int,
        char*, int, int> DefineKeyboardContext;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, char*, int,
        NativeKeyboardShortcut*, int, int> DefineScopedKeyboardBinding;
    public delegate* unmanaged[Stdcall]<nint, nint, char*, int, int>
        RegisterWindowWithKeyboardContext;
    public delegate* unmanaged[Stdcall]<nint, uint, char*, int, char*, int, uint,
        int> DefineFileHandler;
    public delegate* unmanaged[Stdcall]<nint, int, int, char*, int, char*, int,
        char*, int, uint, int> DefineMenuEntry;
    /// <summary>
    /// CreateProgress writes through a ulong*, and UpdateProgress and CloseProgress take a ulong
    /// right after the nint. OpenRuntimeFile and CloseRuntimeFile follow the same shape.
    /// </summary>
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, ulong, uint,
        ulong*, int> CreateProgress;
    public delegate* unmanaged[Stdcall]<nint, ulong, ulong, char*, int, char*, int,
        int*, int> UpdateProgress;
    public delegate* unmanaged[Stdcall]<nint, ulong, int> CloseProgress;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, int, int>
        DefineCommandIcon;
    public delegate* unmanaged[Stdcall]<nint, NativeVisualTheme*, char*, int, int>
        GetVisualTheme;
    public delegate* unmanaged[Stdcall]<nint, int, NativePanelTabSnapshot*, int,
        char*, int, int*, int*, int> GetPanelTabs;
    public delegate* unmanaged[Stdcall]<nint, int, uint, char*, int, int, int>
        SetPanelSelection;
    public delegate* unmanaged[Stdcall]<nint, uint, char*, int, int, char*, int,
        char*, int, int, int> StartFileOperation;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int>
        RequestCommandStateRefresh;
    /// <summary>
    /// StartTrackedFileOperation and CancelTrackedFileOperation both take a ulong right after the
    /// nint, unlike StartFileOperation.
    /// </summary>
    public delegate* unmanaged[Stdcall]<nint, ulong, uint, char*, int, int, char*,
        int, char*, int, int, int> StartTrackedFileOperation;
    public delegate* unmanaged[Stdcall]<nint, ulong, int*, int>
        CancelTrackedFileOperation;
    public delegate* unmanaged[Stdcall]<nint, uint, char*, int, char*, int, int>
        NotifyFileSystemChange;
    public delegate* unmanaged[Stdcall]<nint, char*, int, NativeRuntimeFileInfo*,
        int*, int> GetRuntimeFileInfo;
    public delegate* unmanaged[Stdcall]<nint, char*, int, byte*, int, int*, int>
        ReadRuntimeFile;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int*, int*, int>
        GetClipboardText;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, uint, int*,
        int> ShowMessageBox;
    public delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, int*,
        ulong*, int> OpenRuntimeFile;
    public delegate* unmanaged[Stdcall]<nint, ulong, int> CloseRuntimeFile;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int> CreateFolder;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int> SetStatusText;
    public delegate* unmanaged[Stdcall]<nint, char*, int, uint, int> ShowInfoTip;
    public delegate* unmanaged[Stdcall]<nint, char*, int, int*, char*, int, int*,
        int*, int*, int> GetFileOperationEvent;
}

/// <summary>
/// Four uint fields make 16 bytes with no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeKeyboardShortcut
{
    public uint Size;
    public uint VirtualKey;
    public uint Modifiers;
    public uint Flags;
}

/// <summary>
/// All 20 fields are uint, so the struct is exactly 80 bytes. GetVisualTheme takes it alongside a
/// separate char* block, because the struct itself holds no text.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeVisualTheme
{
    public uint Size;
    public uint Flags;
    public uint DpiX;
    public uint DpiY;
    public uint FontPointSizeTenths;
    public uint RequiredFontFamilyCharacters;
    public uint WindowBackground;
    public uint WindowText;
    public uint DialogBackground;
    public uint DialogText;
    public uint ControlBackground;
    public uint ControlText;
    public uint Border;
    public uint HighlightBackground;
    public uint HighlightText;
    public uint DisabledText;
    public uint Accent;
    public uint AccentText;
    public uint TooltipBackground;
    public uint TooltipText;
}

/// <summary>
/// The eight uint fields fill offsets 0 through 28. FocusedItem is embedded by value at offset 32
/// rather than referenced, which gives 96 bytes on every architecture.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativePanelSnapshot
{
    public uint Size;
    public uint Panel;
    public uint Flags;
    public uint SelectedItemCount;
    public uint TotalSelectedItemCount;
    public uint RequiredCharacterCount;
    public uint CurrentPathOffset;
    public uint CurrentPathLength;
    public NativePanelFileItemSnapshot FocusedItem;
}

/// <summary>
/// Reserved fills offset 28, so FileSize lands on its 8-byte boundary at 32 with no hidden padding,
/// and the record totals 64 bytes. Name and full path are offset and length pairs into a character
/// block that travels beside the record.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativePanelFileItemSnapshot
{
    public uint Size;
    public uint Flags;
    public uint WindowsAttributes;
    public uint NameOffset;
    public uint NameLength;
    public uint FullPathOffset;
    public uint FullPathLength;
    public uint Reserved;
    public ulong FileSize;
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
}

/// <summary>
/// Size and Flags take 8 bytes, so every 64-bit field that follows is naturally aligned, for 48
/// bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeRuntimeFileInfo
{
    public uint Size;
    public uint Flags;
    public ulong FileSize;
    public ulong Attributes;
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
}

/// <summary>
/// All PathCount paths share one character block of PathCharacterCount characters instead of one
/// pointer each.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeContextMenuInvocation
{
    public uint Size;
    public uint Flags;
    public uint TotalItemCount;
    public uint PathCount;
    public char* Paths;
    public uint PathCharacterCount;
    public uint Reserved;
}

/// <summary>
/// On 64-bit, each text field is a 16-byte triplet of pointer, int length and uint reserved, which
/// keeps the next pointer 8-aligned. The six leading uints take 24 bytes, so PropertyId sits at 24,
/// DisplayName at 40, Category at 56, ColumnName at 72 and Description at 88, for 104 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeFilePropertyDefinition
{
    public uint Size;
    public uint Type;
    public uint Options;
    public int IdealWidth;
    public uint Alignment;
    public uint Subcategory;
    public char* PropertyId;
    public int PropertyIdLength;
    public uint PropertyIdReserved;
    public char* DisplayName;
    public int DisplayNameLength;
    public uint DisplayNameReserved;
    public char* Category;
    public int CategoryLength;
    public uint CategoryReserved;
    public char* ColumnName;
    public int ColumnNameLength;
    public uint ColumnNameReserved;
    public char* Description;
    public int DescriptionLength;
    public uint DescriptionReserved;
}

/// <summary>
/// Item is embedded by value, and its name and path offsets point into ItemCharacters, which holds
/// ItemCharacterCount characters.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeFilePropertyInvocation
{
    public uint Size;
    public uint RequestKind;
    public uint ExpectedType;
    public uint Reserved;
    public char* PropertyId;
    public int PropertyIdLength;
    public uint PropertyIdReserved;
    public NativePanelFileItemSnapshot Item;
    public char* ItemCharacters;
    public uint ItemCharacterCount;
    public uint CharactersReserved;
    /// <summary>
    /// An nint, the same type as the first parameter that every NativeHostServices entry takes,
    /// kept apart from the other fields here.
    /// </summary>
    public nint CancellationContext;
}

/// <summary>
/// The shape matches NativeFilePropertyInvocation without the property id: an embedded item
/// followed by the character block its offsets refer to.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeFilePropertyOpenInvocation
{
    public uint Size;
    public uint Reserved;
    public NativePanelFileItemSnapshot Item;
    public char* ItemCharacters;
    public uint ItemCharacterCount;
    public uint CharactersReserved;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeFilePropertyExecuteInvocation
{
    public uint Size;
    public uint Reserved;
    public char* PropertyId;
    public int PropertyIdLength;
    public uint PropertyIdReserved;
    public NativePanelFileItemSnapshot Item;
    public char* ItemCharacters;
    public uint ItemCharacterCount;
    public uint CharactersReserved;
    public int ScreenX;
    public int ScreenY;
}

/// <summary>
/// Carries both a long and a double slot, the same long and double pair that CompleteFileProperty
/// takes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeFilePropertyFormatInvocation
{
    public uint Size;
    public uint ValueType;
    public char* PropertyId;
    public int PropertyIdLength;
    public uint Reserved;
    public long Number;
    public double Real;
}

/// <summary>
/// Paths and options each arrive as one character block with an item count and a total character
/// count, rather than as arrays of pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeFileHandlerInvocation
{
    public uint Size;
    public uint Kind;
    public uint Flags;
    public uint PathCount;
    public char* Paths;
    public uint PathCharacterCount;
    public uint OptionCount;
    public char* Options;
    public uint OptionCharacterCount;
    public uint Reserved;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeThumbnailInvocation
{
    public uint Size;
    public uint Flags;
    public int MaximumWidth;
    public int MaximumHeight;
    public char* FullPath;
    public int FullPathLength;
    public uint Reserved;
}

/// <summary>
/// Holds no pointers, so its layout is 24 bytes on every architecture.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeThumbnailResult
{
    public uint Size;
    public int Width;
    public int Height;
    public int Stride;
    public uint RequiredBytes;
    public uint Reserved;
}

/// <summary>
/// The seven pointers are grouped straight after the four leading uints. On 64-bit they fill
/// offsets 16 through 64 with no padding, and the lengths and counts follow from offset 72, for 104
/// bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeCustomCommandInvocation
{
    public uint Size;
    public uint ContentKind;
    public uint Flags;
    public uint ArgumentCount;
    public char* NamespaceName;
    public char* CommandName;
    public char* Description;
    public char* ContentPath;
    public NativeCustomCommandArgument* Arguments;
    public NativePanelFileItemSnapshot* ContentItems;
    public char* ItemCharacters;
    public int NamespaceNameLength;
    public int CommandNameLength;
    public int DescriptionLength;
    public int ContentPathLength;
    public uint ContentItemCount;
    public uint TotalContentItemCount;
    public uint ItemCharacterCount;
    public uint Reserved;
}

/// <summary>
/// On 64-bit, Name and Value sit at 8 and 16 and the two lengths at 24 and 28, for 32 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeCustomCommandArgument
{
    public uint Size;
    public uint Flags;
    public char* Name;
    public char* Value;
    public int NameLength;
    public int ValueLength;
}

/// <summary>
/// Text and array members are positions, not pointers. TextOffset and TextLength, and
/// FirstArrayElement and ArrayElementCount, match the Characters and ArrayElements blocks of
/// NativeScriptFunctionInvocation. Number forces 8-byte alignment, so 36 bytes of fields round up
/// to 40.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeScriptValue
{
    public uint Size;
    public uint Type;
    public long Number;
    public uint TextOffset;
    public uint TextLength;
    public uint FirstArrayElement;
    public uint ArrayElementCount;
    public uint Reserved;
}

/// <summary>
/// Parameters and ArrayElements are separate NativeScriptValue arrays, so a parameter's array
/// members are reached through ArrayElements rather than being nested inside it.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeScriptFunctionInvocation
{
    public uint Size;
    public uint ParameterCount;
    public char* FunctionId;
    public char* FunctionName;
    public NativeScriptValue* Parameters;
    public NativeScriptValue* ArrayElements;
    public char* Characters;
    public int FunctionIdLength;
    public int FunctionNameLength;
    public uint ArrayElementCount;
    public uint CharacterCount;
    public uint ReturnType;
    public uint Reserved;
}

/// <summary>
/// TabIndex is a signed int, unlike the uint Index used in NativePanelTabSnapshot.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeTabContextMenuInvocation
{
    public uint Size;
    public uint Flags;
    public uint PanelSide;
    public int TabIndex;
    public char* Title;
    public char* Path;
    public int TitleLength;
    public int PathLength;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeCloseInvocation
{
    public uint Size;
    public uint Flags;
}

/// <summary>
/// TitleOffset and PathOffset are positions in the char* block passed to GetPanelTabs next to the
/// tab array. The record itself holds no text, so it stays 32 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativePanelTabSnapshot
{
    public uint Size;
    public uint Flags;
    public uint Index;
    public uint Side;
    public uint TitleOffset;
    public uint TitleLength;
    public uint PathOffset;
    public uint PathLength;
}

/// <summary>
/// Four uint fields make 16 bytes with no pointers, so the layout is the same on every
/// architecture.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeHostEvent
{
    public uint Size;
    public uint Kind;
    public uint Flags;
    public uint Reserved;
}
