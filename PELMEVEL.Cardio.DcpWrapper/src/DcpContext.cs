/*
 * Owns one unmanaged block sized by the native dcpStructSize call and exposes its address through
 * Context; Dispose or the finalizer releases it at most once, guarded by _isDisposed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
   /// <summary>
   /// Managed context; allocates the native context memory and frees it when disposed.
   /// </summary>
   internal sealed class DcpContext : IDisposable, IDcpContext
   {
      /// <summary>
      /// Queried once, when the type is first used, so every instance allocates the same size.
      /// </summary>
      static readonly int ContextSize = UnsafeNativeMethods.dcpStructSize();

      IntPtr _context;

      bool _isDisposed;

      public IntPtr Context
      {
         get { return _context; }
         private set { _context = value; }
      }

      public DcpContext()
      {
         Context = Marshal.AllocHGlobal(ContextSize);
      }

      [ExcludeFromCodeCoverage]
      ~DcpContext()
      {
         Dispose(false);
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      void Dispose(bool isDisposing)
      {
         if (!_isDisposed)
         {
            Interop.FreeHGlobal(ref _context);
            _isDisposed = true;
         }
      }
   }
}
