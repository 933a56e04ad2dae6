/*
 * Copies strings, integers, enums, structs and arrays of them into blocks allocated with
 * Marshal.AllocHGlobal, and reads such blocks back into managed values. Every allocating method
 * hands its memory to the caller, who must release it with Marshal.FreeHGlobal, or with FreeArray
 * for string arrays. A string array becomes one block per string plus a table of pointers to those
 * blocks. Reads go through ToStruct, which picks a path for strings, enums or other structs, and
 * then ToType, which converts the boxed result to T. Enums are always written and read as their
 * underlying integer type.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
    public static class InteropExtensions
    {
        private const MarshaledStringFormat DefaultStringFormat = MarshaledStringFormat.Ansi;

		/// <summary>
		/// Auto and any value not listed fall back to StringToHGlobalAuto. A null string gives
		/// IntPtr.Zero.
		/// </summary>
		public static IntPtr ToHGlobal(this string s, MarshaledStringFormat format = MarshaledStringFormat.Ansi)
		{
			switch (format)
			{
				case MarshaledStringFormat.Ansi:
					return Marshal.StringToHGlobalAnsi(s);
				case MarshaledStringFormat.Unicode:
					return Marshal.StringToHGlobalUni(s);
				case MarshaledStringFormat.Auto:
				default:
					return Marshal.StringToHGlobalAuto(s);
			}
		}

        /// <summary>
        /// Allocates Marshal.SizeOf(int) bytes, which is 4, and writes the value at offset 0. The
        /// caller frees the block.
        /// </summary>
        public static IntPtr ToHGlobal(this int value) {
			IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(value));
			Marshal.WriteInt32(ptr, 0, value);
			return ptr;
        }

		/// <summary>
		/// A null array gives IntPtr.Zero. A string array is handed to ToHGlobalStrings, so the
		/// result is a table of pointers, not inline characters.
		/// </summary>
		public static IntPtr ToHGlobalArray<T>(this T[] values)
        {
            if (values == null) {
                return IntPtr.Zero;
            }
            if (typeof(T) == typeof(string)) {
                var strings = values as string[];
                return ToHGlobalStrings(strings, MarshaledStringFormat.Ansi);
            }
			if (typeof(T).IsEnum) {
				Type underlyingType = Enum.GetUnderlyingType(typeof(T));
				int baseStructureWidth = Marshal.SizeOf(underlyingType);
				// Enum elements are packed in one block at their underlying width. For example,
				// three int-backed values take 12 bytes, and element 2 starts at byte 8.
				IntPtr enumResult = Marshal.AllocHGlobal(baseStructureWidth * values.Length);
				for (int i = 0; i < values.Length; ++i) {
					// Convert.ChangeType boxes the element as its underlying integer, so
					// StructureToPtr writes a plain number. Passing false frees nothing already in
					// the new block.
					Marshal.StructureToPtr(Convert.ChangeType(values[i], underlyingType), enumResult + i * baseStructureWidth, false);
				}
				return enumResult;
			}

			// Other structs are laid out back to back: element i starts at i * Marshal.SizeOf(T).
			// With a 16-byte struct, element 2 starts at byte 32.
			int structureWidth = Marshal.SizeOf(typeof(T));
			IntPtr result = Marshal.AllocHGlobal(structureWidth * values.Length);
			for (int i = 0; i < values.Length; ++i) {
				Marshal.StructureToPtr(values[i], result + i * structureWidth, false);
			}
			return result;
		}

		/// <summary>
		/// Each string gets its own block. The pointers to those blocks are then copied into a
		/// table of IntPtr.Size-byte slots. FreeArray, called with the same length, releases both
		/// levels.
		/// </summary>
		public static IntPtr ToHGlobalStrings(this string[] strings, MarshaledStringFormat format = MarshaledStringFormat.Ansi) {
			IntPtr[] pointers = strings.Select(str => str.ToHGlobal(format)).ToArray();
			IntPtr result = Marshal.AllocHGlobal(IntPtr.Size * strings.Length);
			Marshal.Copy(pointers, 0, result, strings.Length);
			return result;
		}

        /// <summary>
        /// The array must be non-empty, because array[0] is read to get the element size (1 byte).
        /// DcpBinaryData's byte[] conversion checks for empty before calling this.
        /// </summary>
        public static IntPtr ToUnmanagedMemory(this byte[] array) {
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(array[0]) * array.Length);
            Marshal.Copy(array, 0, buffer, array.Length);
            return buffer;
        }

        /// <summary>
        /// A null Nullable gives IntPtr.Zero and allocates nothing.
        /// </summary>
        public static IntPtr ToUnmanagedMemory<T>(this T? structure) where T : struct {
            return structure.HasValue ? structure.Value.ToUnmanagedMemory() : IntPtr.Zero;
        }

        public static IntPtr ToUnmanagedMemory<T>(this T structure) where T : struct
        {
            // Enums are written as their underlying integer, in a block of that integer's size.
            if (typeof(T).IsEnum) {
                Type enumType = Enum.GetUnderlyingType(structure.GetType());
                IntPtr result = Marshal.AllocHGlobal(Marshal.SizeOf(enumType));
                Marshal.StructureToPtr(Convert.ChangeType(structure, enumType), result, false);
                return result;
            }
            
            IntPtr tmpResult = Marshal.AllocHGlobal(Marshal.SizeOf(structure));
            Marshal.StructureToPtr(structure, tmpResult, false);
            return tmpResult;
        }

		/// <summary>
		/// Treats arrayPtr as a table of length pointers and frees each block it points to. It then
		/// frees the table itself, unless freeArrayMemory is false. This matches the layout built
		/// by ToHGlobalStrings. A negative length throws; a zero pointer or zero length frees
		/// nothing.
		/// </summary>
		public static void FreeArray(this IntPtr arrayPtr, int length, bool freeArrayMemory=true) {
			if (length < 0) {
				throw new ArgumentOutOfRangeException("length", "Array length may not be negative");
			}
			if (arrayPtr == IntPtr.Zero || length == 0) {
				return;
			}

			IntPtr[] ptrs = new IntPtr[length];
			Marshal.Copy(arrayPtr, ptrs, 0, length);
			foreach (IntPtr ptr in ptrs) {
				Marshal.FreeHGlobal(ptr);
			}

			if (freeArrayMemory) {
				Marshal.FreeHGlobal(arrayPtr);
			}
		}

		/// <summary>
		/// Reverse of ToHGlobal: reads a null-terminated string in the given encoding. Auto and any
		/// value not listed use PtrToStringAuto.
		/// </summary>
		public static string PtrToString(this IntPtr ptr, MarshaledStringFormat format = MarshaledStringFormat.Ansi)
		{
			switch (format)
			{
				case MarshaledStringFormat.Ansi:
					return Marshal.PtrToStringAnsi(ptr);
				case MarshaledStringFormat.Unicode:
					return Marshal.PtrToStringUni(ptr);
				case MarshaledStringFormat.Auto:
				default:
					return Marshal.PtrToStringAuto(ptr);
			}
		}

		/// <summary>
		/// A zero pointer gives null. Otherwise it reads numberOfStrings pointers from the table
		/// and converts each one to a string.
		/// </summary>
		public static string[] PtrToStrings(this IntPtr ptr, int numberOfStrings, MarshaledStringFormat format = MarshaledStringFormat.Ansi) {
			if (ptr == IntPtr.Zero) {
				return null;
			}
			IntPtr[] ptrs = ptr.ToStructArray<IntPtr>(numberOfStrings);

			string[] result = new string[numberOfStrings];
			for (int i = 0; i < ptrs.Length; ++i) {
				result[i] = PtrToString(ptrs[i], format);
			}

			return result;
		}

        /// <summary>
        /// The zero-pointer check comes before the length check, so a zero pointer gives null even
        /// when the length is negative. Element i is read at ptr + i * Marshal.SizeOf(T).
        /// </summary>
        public static T[] ToStructArray<T>(this IntPtr ptr, int arrayLength) where T : struct
        {
            if (ptr == IntPtr.Zero) {
                return null;
            }
            if (arrayLength < 0) {
                throw new ArgumentOutOfRangeException("arrayLength");
            }

            int elementLength = Marshal.SizeOf(typeof(T));
            T[] result = new T[arrayLength];
            for (int i = 0; i < arrayLength; ++i) {
                result[i] = (ptr + i * elementLength).ToStruct<T>();
            }
            return result;
        }

        /// <summary>
        /// Strings are read as ANSI text. Enums are read as their underlying integer and then
        /// converted. Any other type is read by PtrToStructure as T.
        /// </summary>
        public static T ToStruct<T>(this IntPtr ptr)
        {
            T value;
            if (typeof(T) == typeof(string)) {
                value = PtrToString(ptr).ToType<T>();
            }
            else if (typeof(T).IsEnum) {
                value = Marshal.PtrToStructure(ptr, Enum.GetUnderlyingType(typeof(T))).ToType<T>();
            }
            else {
                value = (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            return value;
        }

        /// <summary>
        /// A zero pointer gives null instead of reading memory.
        /// </summary>
        public static T? ToNullableStruct<T>(this IntPtr ptr) where T : struct {
            if (ptr == IntPtr.Zero) {
                return null;
            }
            return ptr.ToStruct<T>();
        }

		/// <summary>
		/// A null obj yields default(T). Enums are made from their underlying value, other value
		/// types of another runtime type go through Convert.ChangeType, and reference types are cast
		/// directly.
		/// </summary>
		public static T ToType<T>(this object obj) {
			T converted = default(T);
			if (obj != null) {
				Type objType = obj.GetType();
				if (typeof(T).IsValueType) {
					// When the runtime type already equals T, as with PtrToStructure results, the
					// value is unboxed with no conversion.
					if (typeof(T) == objType) {
						converted = (T)obj;
					} else if (typeof(T).IsEnum) {
						converted = (T)Enum.ToObject(typeof(T), obj);
					} else {
						converted = (T)Convert.ChangeType(obj, typeof(T));
					}
				} else {
					converted = (T)obj;
				}
			}
			return converted;
		}
    }

}
