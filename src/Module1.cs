using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Web.UI.Design;

/// <summary>
/// Helpers Bstr and MapEnv call: BSTR handles through Marshal, and the project directory through
/// the design-time services.
/// </summary>
internal static class Module1
{
    /// <summary>
    /// Allocates a BSTR holding value; a null value gives IntPtr.Zero.
    /// </summary>
    internal static IntPtr ConvertToBSTR(string value)
    {
        return value == null ? IntPtr.Zero : Marshal.StringToBSTR(value);
    }

    /// <summary>
    /// Frees a BSTR from ConvertToBSTR; IntPtr.Zero is ignored.
    /// </summary>
    internal static void FreeBSTR(IntPtr bstr)
    {
        if (bstr != IntPtr.Zero)
            Marshal.FreeBSTR(bstr);
    }

    /// <summary>
    /// The characters of a BSTR (a BSTR handle points at its first character).
    /// </summary>
    internal static unsafe char* ToBSTR(IntPtr bstr)
    {
        return (char*)bstr.ToPointer();
    }

    /// <summary>
    /// The physical directory of the web project the site's designer belongs to, or an empty
    /// string when the host offers no IWebApplication service.
    /// </summary>
    internal static string GetProjectDirectory(ISite site)
    {
        IWebApplication app = site == null ? null : site.GetService(typeof(IWebApplication)) as IWebApplication;
        IProjectItem root = app == null ? null : app.RootProjectItem;
        string path = root == null ? null : root.PhysicalPath;
        return path ?? String.Empty;
    }
}
