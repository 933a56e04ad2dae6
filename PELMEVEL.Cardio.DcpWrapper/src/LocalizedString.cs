/*
 * Holds a text value and a culture name and converts them to and from a native struct of two
 * string pointers. The pointer constructor reads such a struct into managed strings.
 * ToUnmanagedMemory goes the other way, allocating two ANSI strings and the struct, and it records
 * every block so that Dispose or the finalizer frees them together.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace PELMEVEL.Cardio.DcpWrapper
{
   [ExcludeFromCodeCoverage]
   internal class DcpLocalizedString : IDisposable
   {
      bool _isDisposed;
      public String Value { get; private set; }
      public String CultureName { get; private set; }

      readonly List<IntPtr> _unmanagedMemoryBlocks = new List<IntPtr>();

      public DcpLocalizedString(String s, String cultureName)
      {
         Value = s;
         CultureName = cultureName;
      }

      /// <summary>
      /// A zero pointer leaves Value and CultureName null. The native memory is only read and never
      /// tracked, so this object does not free it.
      /// </summary>
      public DcpLocalizedString(IntPtr ptr)
      {
         if (ptr != IntPtr.Zero)
         {
            var localString = ptr.ToStruct<LocalizedString>();
            Value = localString.String.PtrToString(MarshaledStringFormat.Ansi);
            CultureName = localString.CultureName.PtrToString(MarshaledStringFormat.Ansi);
         }
      }

      [ExcludeFromCodeCoverage]
      ~DcpLocalizedString()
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
            foreach (IntPtr unmanagedMemoryBlock in _unmanagedMemoryBlocks)
            {
               Marshal.FreeHGlobal(unmanagedMemoryBlock);
            }
            _unmanagedMemoryBlocks.Clear();

            _isDisposed = true;
         }
      }

      /// <summary>
      /// Sequential layout keeps String and then CultureName in declaration order, each one pointer
      /// wide.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      struct LocalizedString
      {
         public IntPtr String;
         public IntPtr CultureName;
      };

      /// <summary>
      /// Each call allocates three new blocks and adds them to the list, so pointers from earlier
      /// calls stay valid until Dispose.
      /// </summary>
      public IntPtr ToUnmanagedMemory()
      {
         // Convert local managed variable's struct (bytes) into native memory, assigning pointer
         LocalizedString localString = new LocalizedString
         {
            String = Value.ToHGlobal(MarshaledStringFormat.Ansi),
            CultureName = CultureName.ToHGlobal(MarshaledStringFormat.Ansi)
         };
         _unmanagedMemoryBlocks.Add(localString.String);
         _unmanagedMemoryBlocks.Add(localString.CultureName);

         IntPtr pointer = localString.ToUnmanagedMemory();
         _unmanagedMemoryBlocks.Add(pointer);
         return pointer;
      }
   }
}
