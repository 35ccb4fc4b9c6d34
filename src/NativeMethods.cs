/*
 * Declares the Win32 Toolhelp snapshot calls and their ANSI entry structures, so managed code can
 * walk the running processes or read a process's first module. A caller takes a snapshot with
 * CreateToolhelp32Snapshot and sets dwSize on the entry. It then reads entries with Process32First
 * followed by Process32Next, or with Module32First, and releases the snapshot with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace WelviFen
{
    /// <summary>
    /// kernel32 进程快照
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Field order and types follow the native ANSI PROCESSENTRY32 so that sequential
        /// marshalling matches it. th32DefaultHeapID is IntPtr so the size tracks the process
        /// bitness. dwSize must hold Marshal.SizeOf of this struct before Process32First, or the
        /// call fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        /// <summary>
        /// Mirrors the native ANSI MODULEENTRY32. modBaseAddr and hModule are pointer-sized, and
        /// dwSize must likewise be set before Module32First.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MODULEENTRY32
        {
            public uint dwSize;
            public uint th32ModuleID;
            public uint th32ProcessID;
            public uint GlblcntUsage;
            public uint ProccntUsage;
            public IntPtr modBaseAddr;
            public uint modBaseSize;
            public IntPtr hModule;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szModule;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExePath;
        }

        /// <summary>
        /// On failure the handle returned is INVALID_HANDLE_VALUE (-1), not zero, and SetLastError
        /// lets Marshal.GetLastWin32Error report why.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern bool Module32First(IntPtr hSnapshot, ref MODULEENTRY32 lpme);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
