/*
 * Holds the bindable state for recovery progress, outcome reporting, folder browsing, previews and
 * save options, as fields the CommunityToolkit source generator turns into public properties that
 * raise change notifications. Some fields also tell the toolkit to notify dependent properties or
 * to re-query a command's CanExecute when their value changes.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Services;
using GalteNia.Core.Scan;
using GalteNia.Data.Mbdb;
using GalteNia.Engine;
using Serilog;

namespace GalteNia.App.ViewModels;

public sealed partial class RecoverViewModel : ObservableObject, IPageBack
{
    [ObservableProperty] private bool _writeRecordPdfs = true;
    /// <summary>
    /// When HasEnoughSpace changes, the generated setter also re-queries StartRecoveryCommand's
    /// CanExecute, so any control bound to that command is enabled or disabled to match.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartRecoveryCommand))]
    private bool _hasEnoughSpace = true;
    [ObservableProperty] private string _destinationNote;
    [ObservableProperty] private double _recoverProgress;
    /// <summary>
    /// Changing DoneCount also raises PropertyChanged for DoneTitle, so bindings to that derived
    /// title refresh with each count update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DoneTitle))]
    private int _doneCount;
    [ObservableProperty] private ArtifactItem? _current;
    [ObservableProperty] private string _elapsedText;
    [ObservableProperty] private string _speedText;
    [ObservableProperty] private RecoverOutcome _outcome = RecoverOutcome.None;
    [ObservableProperty] private string _outcomeTitle = string.Empty;
    [ObservableProperty] private string _outcomeMessage = string.Empty;
    [ObservableProperty] private string? _reportPath;
    [ObservableProperty] private string _durationText = string.Empty;
    [ObservableProperty] private string _destinationFreeText = string.Empty;
    [ObservableProperty] private FolderNode? _selectedFolder;
    [ObservableProperty] private bool _showTree;
    [ObservableProperty] private SortOption _sort = SortOption.ArtifactType;
    [ObservableProperty] private bool _detailedReport;
    /// <summary>
    /// The generated setter compares by default equality, so changing the items inside the same
    /// list raises nothing; assigning a new list raises notifications for this property and the
    /// five dependent ones. It starts as an empty array rather than null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AgentRecoverable))]
    [NotifyPropertyChangedFor(nameof(HasAgentRecoverable))]
    [NotifyPropertyChangedFor(nameof(AgentRecoverableText))]
    [NotifyPropertyChangedFor(nameof(ChatsNeedKey))]
    [NotifyPropertyChangedFor(nameof(OnlyUnavailable))]
    private IReadOnlyList<CategorySupport> _unavailable = Array.Empty<CategorySupport>();
    [ObservableProperty] private bool _hideDuplicates;
    [ObservableProperty] private int _tileColumns = 2;
    [ObservableProperty] private double _tileWideWidth;
    [ObservableProperty] private ConversationThread? _selectedConversation;
    [ObservableProperty] private PreviewKind _previewKind = PreviewKind.Text;
    [ObservableProperty] private ImageSource? _previewImage;
    [ObservableProperty] private Uri? _previewMedia;
    [ObservableProperty] private bool _previewIsVideo;
    [ObservableProperty] private string _previewMediaInfo;
    [ObservableProperty] private string? _previewDocument;
    [ObservableProperty] private string _previewNote;
    [ObservableProperty] private string _previewMessage;
    [ObservableProperty] private bool _canFetchPreview;
    [ObservableProperty] private string _fetchPreviewText;
    [ObservableProperty] private SaveKind _saveAs = SaveKind.Html;
}
