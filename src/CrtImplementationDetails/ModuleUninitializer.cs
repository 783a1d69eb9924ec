/*
 * A single process-wide stack of EventHandlers, run when the current AppDomain unloads or the
 * process exits. The static constructor creates the lock and then the instance, whose constructor
 * subscribes SingletonDomainUnload to both events. AddHandler pushes handlers under the lock. The
 * unload callback walks the stack under the same lock, so handlers added through AddHandler cannot
 * interleave with the run. A Stack enumerates the last pushed item first, so handlers run in
 * reverse registration order.
 */
using System;
using System.Collections;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

namespace CrtImplementationDetails
{
  class ModuleUninitializer : Stack
  {
    private static object @lock;
    internal static ModuleUninitializer _ModuleUninitializer;
    [SecuritySafeCritical]
    internal void AddHandler(EventHandler handler)
    {
      bool lockTaken = false;
      RuntimeHelpers.PrepareConstrainedRegions();
      try
      {
        RuntimeHelpers.PrepareConstrainedRegions();
        // Passing lockTaken by ref lets the finally block release the monitor only if it was
        // actually acquired.
        System.Threading.Monitor.Enter(@lock, ref lockTaken);
        // Prepares the delegate now, so it can be called inside the constrained region during
        // unload.
        RuntimeHelpers.PrepareDelegate(handler);
        Push(handler);
      }
      finally
      {
        if (lockTaken)
        {
          System.Threading.Monitor.Exit(@lock);
        }
      }
    }
    [SecurityCritical]
    static ModuleUninitializer()
    {
      @lock = new object();
      _ModuleUninitializer = new ModuleUninitializer();
    }
    [SecuritySafeCritical]
    private ModuleUninitializer()
    {
      EventHandler handler = new EventHandler(SingletonDomainUnload);
      AppDomain.CurrentDomain.DomainUnload += handler;
      // DomainUnload is not raised for the default domain, so ProcessExit covers that case.
      AppDomain.CurrentDomain.ProcessExit += handler;
    }
    [PrePrepareMethod]
    [SecurityCritical]
    private void SingletonDomainUnload(object source, EventArgs arguments)
    {
      bool lockTaken = false;
      RuntimeHelpers.PrepareConstrainedRegions();
      try
      {
        RuntimeHelpers.PrepareConstrainedRegions();
        System.Threading.Monitor.Enter(@lock, ref lockTaken);
        System.Collections.IEnumerator enumerator = GetEnumerator();
        try
        {
          // If A then B were added, B runs first and A runs last.
          while (enumerator.MoveNext())
          {
            ((EventHandler)enumerator.Current)(source, arguments);
          }
        }
        finally
        {
          IDisposable disposable = enumerator as IDisposable;
          if (disposable != null)
          {
            disposable.Dispose();
          }
        }
      }
      finally
      {
        if (lockTaken)
        {
          System.Threading.Monitor.Exit(@lock);
        }
      }
    }
  }
}
