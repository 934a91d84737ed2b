using System;
using System.Windows;
using System.Windows.Interop;

namespace Talvinia.Tools.Route3D.UI;

/// <summary>
/// Shared license gate. <see cref="EnsureOrPrompt"/> only shows UI when no usable
/// license is available.
/// </summary>
internal static class LicenseUi
{
    public static bool Prompt(Window? owner = null, IntPtr revitHandle = default)
    {
        // A WPF owner window takes precedence. Otherwise the host's native window handle becomes
        // the owner, so the dialog stays in front of it.
        var window = new LicenseWindow();
        if (owner is not null)
            window.Owner = owner;
        else if (revitHandle != IntPtr.Zero)
            new WindowInteropHelper(window).Owner = revitHandle;
        window.ShowDialog();
        // The dialog result is ignored. Usability is re-read afterwards, so closing without
        // activating still reports an existing usable licence.
        return LicensingManager.IsUsable;
    }

    public static bool EnsureOrPrompt(Window? owner = null, IntPtr revitHandle = default)
    {
        // The false argument is passed so this check can succeed without opening any UI.
        if (LicensingManager.EnsureLicense(false))
            return true;
        return Prompt(owner, revitHandle);
    }
}
