using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Models;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// The main window's state that its partial files share: open tool windows, drag, marquee,
/// keyboard-zone and search-completion state, and the layout constants they use.
/// </summary>
public partial class MainWindow
{
    /// <summary>Where Arrow/Home/End keys go: the app-owned area that last had the user's attention.</summary>
    private enum KeyboardZone
    {
        None,
        Menu,
        FolderTree,
        ImageGrid,
        Metadata,
    }

    /// <summary>Tag of the Releases menu, whose first opening asks for the release tier.</summary>
    private const string ReleasesMenuGroup = "releases";
    private const string DuplicateResourceExclusionsSetting = "duplicate_resource_exclusions";
    private const double DragGhostOffsetX = 14;
    private const double DragGhostOffsetY = 12;
    private const double DragAutoScrollEdge = 36;
    private const double DragAutoScrollStep = 24;
    private const long PreviewCloseClickGuardMs = 350;

    /// <summary>When the preview window was last closed by a mouse click (ticks of Environment.TickCount64).</summary>
    internal static long PreviewMouseCloseTick;

    private static StringComparison PathStringComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    // Tool windows kept open once shown, so a second request brings the same window forward.
    private AiAttributionWindow? _aiAttributionWindow;
    private AiQueueWindow? _aiQueueWindow;
    private FloatingMetadataWindow? _floatingMetadataWindow;
    private IdleIndexerWindow? _idleIndexerWindow;
    private ReleaseManagerWindow? _releaseManagerWindow;
    private ReleaseSubjectLibraryWindow? _releaseSubjectLibraryWindow;
    private StockManagerWindow? _stockManagerWindow;
    private ImagePreviewWindow? imagePreviewWindow;
    private bool restoreFloatingMetadata;
    private bool _releaseTierPrompted;

    // Work already running per file, so the same file is not processed twice at once.
    private readonly HashSet<string> _timelapseInFlight;
    private readonly HashSet<string> _upscaleInFlight;
    private readonly HashSet<string> _watermarkInFlight;
    private Task _duplicateResourceSave;

    // Search completion.
    private SearchCodeCompletionResult? _searchCompletion;
    private bool _suppressSearchCompletionRefresh;

    // Keyboard zones.
    private KeyboardZone activeKeyboardZone;
    private KeyboardZone keyboardZoneBeforeMenu;
    private KeyboardZone keyboardZoneBeforeDeactivate;

    // Folder tree.
    private FolderNode? folderContextNode;
    private FolderNode? currentDropTargetNode;
    private FolderNode? folderDragCandidate;
    private PointerPressedEventArgs? folderDragStartArgs;
    private Point folderDragStartPoint;
    private bool isApplyingFolderTreeSelection;
    private bool isCommittingBreadcrumbPath;
    private CancellationTokenSource? archiveTreeNavigation;

    // Gallery layout and thumbnails.
    private readonly List<ItemsRepeater> imageRepeaters;
    private readonly Dictionary<ItemsRepeater, Rect> imageRepeaterViewports;
    private GalleryLayoutTiming? gridLayoutTiming;
    private bool thumbnailViewportUpdatePosted;

    // Dragging images and folders.
    private readonly string transferOriginId;
    private PointerPressedEventArgs? activeDragPress;
    private PointerPressedEventArgs? dragStartEventArgs;
    private PointerPressedEventArgs? lastRoutedImagePressEvent;
    private Point dragStartPoint;
    private ImageFileItem? dragCandidateImage;
    private Control? dragGhost;
    private DispatcherTimer? dragGhostTimer;
    private DispatcherTimer? dragAutoScrollTimer;
    private int dragAutoScrollDirection;
    private bool localDragDropHandled;
    private TaskCompletionSource<EngineTransferCompletion>? localDragTransferCompletion;
    private TransferPayload? nativePreviewDragPayload;
    private IEngineTransferCoordinator? dragTransferCoordinator;
    private ImageFileItem? currentPreviewInsertTarget;
    private ImageFileItem? currentPreviewInsertAdjacent;
    private bool currentPreviewInsertAfter;
    private bool suppressNextImageTappedSelection;

    // Marquee selection.
    private HashSet<ImageFileItem> marqueeBaseSelection;
    private Point? marqueeStartViewportPoint;
    private bool isMarqueeSelectionPending;
    private bool isMarqueeSelecting;
    private bool marqueeAdditiveSelection;
    private bool marqueeToggleSelection;

    // Metadata dock resizing.
    private bool isResizingMetadata;
    private double metadataResizeStartX;
    private double metadataResizeStartWidth;

    /// <summary>Builds a card that a <see cref="MainWindowCardPresenter"/> in the window's templates shows.</summary>
    internal Control BuildCard(MainWindowCardKind kind)
        => kind == MainWindowCardKind.Image ? BuildImageCard() : CreateSubfolderCard();

    private sealed partial class WatermarkRunState
    {
        public MainWindow window = null!;
        public IWatermarkService service = null!;
        public IReadOnlyList<string> sources = [];
        public WatermarkDialogResult choice = null!;
    }
}
