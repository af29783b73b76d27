using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Avalonia.Data;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Licensing;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.ViewModels
{
    // The licence gate.
    public enum LicenceScreen { None, Checking, Welcome, Code, Link, DevicePicker, TrialUsed, Paywall, MandatoryUpdate }

    // "All content", "Favourites", or a category rail.
    public enum CatalogueRailKind { All, Favourites, Category }

    // Toast variant.
    public enum ToastKind { Info, Success, Warning, Error }
}
