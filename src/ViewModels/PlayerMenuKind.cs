using LibVLCSharp.Shared;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.ViewModels
{
    // Which flyout is open.
    public enum PlayerMenuKind { None, Audio, Subtitles, Aspect, Speed }
}
