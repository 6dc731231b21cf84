/*
 * Writes a memory dump of the running process to a file through the native MiniDumpWriteDump call
 * in dbghelp.dll. The one-argument overload asks for a full-memory dump, and the two-argument
 * overload takes any combination of dump flags. Exception pointers are read from
 * Marshal.GetExceptionPointers, so a call made from inside a catch block records the exception
 * being handled on that thread. The service worker calls it just before it terminates the process.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DivarIpUtil
{
	internal sealed class MiniDumper
	{
		/// <summary>
		/// Sequential layout with 4-byte packing matches the native structure that is passed by
		/// reference to MiniDumpWriteDump.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct MiniDumpExceptionInformation
		{
			public uint ThreadId;

			public IntPtr ExceptionPointers;

			/// <summary>
			/// Marshaled as a 4-byte Win32 BOOL rather than a one-byte bool; false tells dbghelp
			/// that ExceptionPointers is an address in this process.
			/// </summary>
			[MarshalAs(UnmanagedType.Bool)]
			public bool ClientPointers;
		}

		/// <summary>
		/// Flag values can be OR-ed together and are cast to uint when passed to the native call.
		/// </summary>
		[Flags]
		public enum Typ : uint
		{
			MiniDumpNormal = 0u,
			MiniDumpWithDataSegs = 1u,
			MiniDumpWithFullMemory = 2u,
			MiniDumpWithHandleData = 4u,
			MiniDumpFilterMemory = 8u,
			MiniDumpScanMemory = 0x10u,
			MiniDumpWithUnloadedModules = 0x20u,
			MiniDumpWithIndirectlyReferencedMemory = 0x40u,
			MiniDumpFilterModulePaths = 0x80u,
			MiniDumpWithProcessThreadData = 0x100u,
			MiniDumpWithPrivateReadWriteMemory = 0x200u,
			MiniDumpWithoutOptionalData = 0x400u,
			MiniDumpWithFullMemoryInfo = 0x800u,
			MiniDumpWithThreadInfo = 0x1000u,
			MiniDumpWithCodeSegs = 0x2000u,
			MiniDumpWithoutAuxiliaryState = 0x4000u,
			MiniDumpWithFullAuxiliaryState = 0x8000u,
			MiniDumpWithPrivateWriteCopyMemory = 0x10000u,
			MiniDumpIgnoreInaccessibleMemory = 0x20000u,
			MiniDumpValidTypeFlags = 0x3FFFFu
		}

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error report the cause after the call returns
		/// false.
		/// </summary>
		[DllImport("dbghelp.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "MiniDumpWriteDump", ExactSpelling = true, SetLastError = true)]
		private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, IntPtr hFile, uint dumpType, ref MiniDumpExceptionInformation expParam, IntPtr userStreamParam, IntPtr callbackParam);

		[DllImport("kernel32.dll", ExactSpelling = true)]
		private static extern uint GetCurrentThreadId();

		/// <summary>
		/// Returns a pseudo-handle for the current process, which needs no closing.
		/// </summary>
		[DllImport("kernel32.dll", ExactSpelling = true)]
		private static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32.dll", ExactSpelling = true)]
		private static extern uint GetCurrentProcessId();

		public static bool Write(string fileName)
		{
			return Write(fileName, Typ.MiniDumpWithFullMemory);
		}

		/// <summary>
		/// The directory is created first, then the file is created or truncated; exceptions from
		/// either step reach the caller, and only the native result is returned.
		/// </summary>
		public static bool Write(string fileName, Typ dumpTyp)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(fileName));
			using FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
			MiniDumpExceptionInformation expParam = default(MiniDumpExceptionInformation);
			expParam.ThreadId = GetCurrentThreadId();
			expParam.ClientPointers = false;
			expParam.ExceptionPointers = Marshal.GetExceptionPointers();
			return MiniDumpWriteDump(GetCurrentProcess(), GetCurrentProcessId(), fileStream.SafeFileHandle.DangerousGetHandle(), (uint)dumpTyp, ref expParam, IntPtr.Zero, IntPtr.Zero);
		}
	}
}
