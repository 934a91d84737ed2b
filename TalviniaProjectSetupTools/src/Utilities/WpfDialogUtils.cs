/*
 * Helpers to give WPF windows a native Revit owner handle and to show standard message boxes with
 * fixed icons and buttons.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Talvinia.ProjectSetupTools.Utilities;

/// <summary>Modal WPF dialogs parented to the Revit window so they do not appear behind Revit.</summary>
public static class WpfDialogUtils
{
    public static void AttachToRevit(Window? window, IntPtr revitHandle)
    {
        // Does nothing for a null window or a zero handle.
        if (window == null || revitHandle == IntPtr.Zero) return;
        // WindowInteropHelper sets a Win32 owner handle, so the window needs no WPF owner.
        new WindowInteropHelper(window).Owner = revitHandle;
    }

    public static void ShowWarning(string message, string title = "Warning")
    {
        MessageBox.Show(
            message,
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    public static void ShowError(string message, string title = "Error")
    {
        MessageBox.Show(
            message,
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    public static void ShowInfo(string message, string title = "Information")
    {
        MessageBox.Show(
            message,
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns true only when the user picks Yes; any other result gives false.
    /// </summary>
    public static bool ShowQuestion(string message, string title = "Question")
    {
        return MessageBox.Show(
            message,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question)
            == MessageBoxResult.Yes;
    }
}
