/*
 * Finds the running processes that have any of a given set of files loaded as modules.
 * GetLockingProceses walks every process and applies the ignore and force name lists. It then
 * reads each process's module paths and compares them with the file list. In a 32-bit process the
 * paths come from Process.Modules, and in a 64-bit one they come through psapi. The startup scan
 * in Main and each rescan in the form call it with the same file list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace lockdetector
{
    class LockedFilesDetector
    {
        /// <summary>
        /// lpcbNeeded receives a size in bytes, not a module count.
        /// </summary>
        [DllImport("psapi.dll")]
        public static extern bool EnumProcessModulesEx(
                IntPtr hProcess,
                [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4)]
                IntPtr[] lphModule,
                int cb,
                [MarshalAs(UnmanagedType.U4)] out int lpcbNeeded,
                uint dwFilterFlag
        );

        [DllImport("psapi.dll")]
        public static extern uint GetModuleFileNameEx(
              IntPtr hProcess,
              IntPtr hModule,
              [Out] StringBuilder lpBaseName,
              [In][MarshalAs(UnmanagedType.U4)] int nSize
        );
        /// <summary>
        /// Requests both 32-bit and 64-bit modules, so a 64-bit scanner also sees the modules of
        /// 32-bit processes.
        /// </summary>
        public const uint LIST_MODULES_ALL = 0x03;
        public const uint PROCESS_ALL_ACCESS = 0x1F1FFF;

        /// <summary>
        /// The ignore list is checked before the force list, so a name in both is ignored. Forced
        /// processes are added without any module check. A process whose name or modules cannot be
        /// read, because of denied access or exit, is skipped by the empty catch. Matching compares
        /// full paths with case folded, so files must be full paths like module names.
        /// </summary>
        public static ArrayList GetLockingProceses(
            ArrayList files,
            ArrayList ignoredProcessList,
            ArrayList forceToCheckProcessList)
        {
            ArrayList result = new ArrayList();

            System.Diagnostics.Process[] processList = System.Diagnostics.Process.GetProcesses();

            for (int i = 0; i <= processList.GetUpperBound(0); i++)
            {
                Process p = processList[i];

                try
                {
                    if (IsIgnoredProcess(p, ignoredProcessList))
                        continue;

                    if (IsForcedToCheckProcess(p, forceToCheckProcessList))
                    {
                        result.Add(p);
                        continue;
                    }

                    // An exited process is skipped here rather than failing later when its modules
                    // are read.
                    if (p.HasExited)
                        continue;

                    // Null only when the pointer size is neither 4 nor 8.
                    List<string> modules = GetProcessModules(p);
                    if (modules == null)
                        continue;
                    
                    bool foundInFiles = false;

                    foreach(string module in modules)
                    {
                        // Set just before the inner loop breaks, so the outer loop stops after the
                        // first matching module; one match is enough to list the process.
                        if (foundInFiles)
                            break;

                        foreach (string f in files)
                        {
                            // ToLower uses the current culture, unlike the invariant comparison
                            // used for process names. C:\App\Lib.dll matches c:\app\lib.dll.
                            if (module.ToLower().CompareTo(f.ToLower()) != 0)
                                continue;

                            if (!result.Contains(p))
                                result.Add(p);

                            foundInFiles = true;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Matches on Process.ProcessName, which has no .exe suffix, so an entry must be given as
        /// notepad rather than notepad.exe; case is ignored.
        /// </summary>
        static bool IsIgnoredProcess(Process p, ArrayList ignoredProcessList)
        {
            foreach(string processName in ignoredProcessList)
            {
                if (string.Equals(p.ProcessName,
                    processName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same matching rule as IsIgnoredProcess, applied to the force list.
        /// </summary>
        static bool IsForcedToCheckProcess(Process p,
            ArrayList forcedToCheckProcessList)
        {
            foreach (string processName in forcedToCheckProcessList)
            {
                if (string.Equals(p.ProcessName,
                    processName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The method is chosen by the pointer size of this process, not of the target process.
        /// </summary>
        static List<string> GetProcessModules(Process p)
        {
            if (Is32Machine())
                return Getx32ProcessModules(p);

            if (Is64Machine())
                return Getx64ProcessModules(p.Handle);

            return null;
        }

        /// <summary>
        /// Process.Modules throws when the target's modules cannot be read; the catch in
        /// GetLockingProceses then skips that process.
        /// </summary>
        static List<string> Getx32ProcessModules(Process p)
        {
            List<string> result = new List<string>();

            foreach (ProcessModule module in p.Modules)
            {
                result.Add(module.FileName);
            }

            return result;
        }

        /// <summary>
        /// The handle comes from Process.Handle in the caller, which throws there if the process
        /// cannot be opened. A zero handle yields an empty list.
        /// </summary>
        static List<string> Getx64ProcessModules(IntPtr hProcess)
        {
            List<string> result = new List<string>();

            if (hProcess != IntPtr.Zero)
            {
                IntPtr[] modules = new IntPtr[0];
                int modulesReturned = 0;

                try
                {
                    // The first call passes a zero-size buffer only to learn how many bytes the
                    // handle array needs.
                    EnumProcessModulesEx(hProcess, modules, 0x00, out modulesReturned, LIST_MODULES_ALL);
                    // Converts the byte count to a handle count: for example, 1600 bytes with
                    // 8-byte handles gives 200 slots.
                    modules = new IntPtr[modulesReturned / IntPtr.Size];
                    EnumProcessModulesEx(hProcess, modules, modules.Length * IntPtr.Size, out modulesReturned, LIST_MODULES_ALL);
                }
                catch (EntryPointNotFoundException)
                {
                    // Returns the still-empty list when psapi.dll does not export
                    // EnumProcessModulesEx.
                    return result;
                }

                for (int i = 0; i < modules.Length; i++)
                {
                    // Each name gets a 256-character buffer. A call that returns 0 means the name
                    // could not be read, and that module is left out.
                    StringBuilder strbld = new StringBuilder(256);

                    if (GetModuleFileNameEx(hProcess, modules[i], strbld, strbld.Capacity) != 0)
                    {
                        result.Add(strbld.ToString());
                    }
                }
            }

            return result;
        }

        static bool Is32Machine()
        {
            return IntPtr.Size == 4;
        }

        static bool Is64Machine()
        {
            return IntPtr.Size == 8;
        }
    }
}
