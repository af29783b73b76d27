/*
 * Exposes commands that hand a search, the home page or the history to YouTubeService. Any
 * exception the call throws becomes an error toast on the shell instead of escaping the command.
 */
using System.Windows.Input;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.ViewModels;

// The YouTube page: each action opens YouTube in the user's browser.
public sealed class YouTubeViewModel : ObservableObject
{
    private readonly YouTubeService _youtube;
    private readonly MainWindowViewModel _shell;
    private string _query = "";

    public YouTubeViewModel(YouTubeService youtube, MainWindowViewModel shell)
    {
        _youtube = youtube;
        _shell = shell;
        // A blank or whitespace query does nothing; Query is read when the command runs, not when
        // it is built.
        SearchCommand = new RelayCommand(_ => { if (!string.IsNullOrWhiteSpace(Query)) Open(() => _youtube.Search(Query)); });
        OpenCommand = new RelayCommand(_ => Open(_youtube.OpenHome));
        HistoryCommand = new RelayCommand(_ => Open(_youtube.OpenHistory));
    }

    public string Query { get => _query; set => SetProperty(ref _query, value ?? ""); }
    public ICommand SearchCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand HistoryCommand { get; }

    private void Open(Action open)
    {
        try { open(); }
        catch (Exception ex) { _shell.Notify("Couldn't open your browser: " + ex.Message, ToastKind.Error); }
    }
}
