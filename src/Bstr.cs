/*
 * Holds a native BSTR made from a managed string by Module1.ConvertToBSTR and exposes it through
 * bstr(). Dispose or the finalizer passes it to Module1.FreeBSTR and then zeroes the handle.
 */
using System;

internal class Bstr : IDisposable
{
    private IntPtr m_bstr;
    public Bstr(string value)
    {
        m_bstr = IntPtr.Zero;
        m_bstr = Module1.ConvertToBSTR(value);
    }
    ~Bstr()
    {
        Dispose(false);
    }
    private void Release()
    {
        Module1.FreeBSTR(m_bstr);
        m_bstr = IntPtr.Zero;
    }
    private void ReleaseNative()
    {
        Module1.FreeBSTR(m_bstr);
        m_bstr = IntPtr.Zero;
    }
    public unsafe char* bstr()
    {
        return Module1.ToBSTR(m_bstr);
    }
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Module1.FreeBSTR(m_bstr);
            m_bstr = IntPtr.Zero;
        }
        else
        {
            ReleaseNative();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        // Keeps the finalizer from running once the handle has already been freed.
        GC.SuppressFinalize(this);
    }
}
