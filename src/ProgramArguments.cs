/*
 * Turns command-line arguments into scan settings. Each argument is checked against the option
 * prefixes in a fixed order. Anything that matches none is resolved to a full path and kept as a
 * scan directory only if that directory exists. The list properties return the live lists, and
 * Parse fills them through those properties.
 */
using System;
using System.Collections;
using System.IO;

namespace lockdetector
{
	/// <summary>
	/// Program arguments.
	/// </summary>
	public class ProgramArguments
	{
        static string LANGUAGE_MODIFIER = "--language=";
        static string IGNORED_MODIFIER = "--ignore_process=";
        static string REGISTER_EXTENSION_TOOL_MODIFIER = "--registerextensiontool=";
        static string SHLLEXTENSION_DLL_MODIFIER = "--shellextensiondll=";
        static string FORCE_TO_CHECK = "--force_check=";

        ArrayList mDirectoryList = new ArrayList();
        ArrayList mIgnoredProcessList = new ArrayList();
        ArrayList mForceToCheckList = new ArrayList();
        string mRegisterExtensionToolPath = null;
        string mShellExtensionDllPath = null;
        /// <summary>
        /// Used when no --language= argument is given.
        /// </summary>
        string mShortLanguageCode = "en";

        //---------------------------------------------------------------
        //- Parse ---------------------------------------------------------
        //---------------------------------------------------------------
        /// <summary>
        /// Parsest the commad line arguments.
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        /// <returns>Program arguments.</returns>
        public static ProgramArguments Parse(string[] args)
        {
            // No arguments at all yields null, which Main turns into exit code 1. Arguments that
            // set nothing still return an object with empty lists.
            if (args.Length == 0)
                return null;

            ProgramArguments result = new ProgramArguments();

            foreach(string arg in args)
            {
                if (arg.StartsWith(LANGUAGE_MODIFIER))
                {
                    // A repeated option of this kind overwrites the earlier value, so the last one
                    // wins; the same holds for the tool and DLL paths.
                    result.ShortLanguageCode = arg.Substring(LANGUAGE_MODIFIER.Length);
                    continue;
                }

                if (arg.StartsWith(IGNORED_MODIFIER))
                {
                    // Repeated ignore options add to the same list rather than replacing it; force
                    // options below behave the same way.
                    result.IgnoredProcessList.AddRange(GetProcessesList(arg.Substring(IGNORED_MODIFIER.Length)));
                    continue;
                }

                if (arg.StartsWith(REGISTER_EXTENSION_TOOL_MODIFIER))
                {
                    // Resolved against the current directory at parse time. An invalid path
                    // throws, and Main reports it as an error.
                    result.RegisterExtensionToolPath =
                        Path.GetFullPath(arg.Substring(REGISTER_EXTENSION_TOOL_MODIFIER.Length));
                    continue;
                }

                if (arg.StartsWith(SHLLEXTENSION_DLL_MODIFIER))
                {
                    result.ShellExtensionDllPath =
                        Path.GetFullPath(arg.Substring(SHLLEXTENSION_DLL_MODIFIER.Length));
                    continue;
                }

                if (arg.StartsWith(FORCE_TO_CHECK))
                {
                    result.ForceToCheckProcessList.AddRange(GetProcessesList(arg.Substring(FORCE_TO_CHECK.Length)));
                    continue;
                }

                // Any other argument is taken as a path. A name that is not an existing directory,
                // including a file or an unknown option, is dropped without notice.
                string fullpath = Path.GetFullPath(arg);

                if (Directory.Exists(fullpath))
                {
                    result.DirectoryList.Add(fullpath);
                    continue;
                }
            }

            return result;
        }

        /// <summary>
        /// Splits on commas, drops empty pieces and trims the rest. For example, "a, b,,c" splits
        /// into a, " b", "" and c, which gives a, b and c.
        /// </summary>
        static IList GetProcessesList(string arg)
        {
            ArrayList result = new ArrayList();

            foreach (string process in arg.Split(",".ToCharArray()))
            {
                if (process==null || process == string.Empty)
                    continue;

                result.Add(process.Trim());
            }

            return result;
        }

        public string ShortLanguageCode
        {
            get { return mShortLanguageCode; }
            set { mShortLanguageCode = value; }
        }

        /// <summary>
        /// Returns the list itself, so Parse can add to it. Only existing directories, stored as
        /// full paths, end up here.
        /// </summary>
        public ArrayList DirectoryList
        {
            get { return mDirectoryList; }
        }

        public ArrayList IgnoredProcessList
        {
            get { return mIgnoredProcessList; }
        }

        public ArrayList ForceToCheckProcessList
        {
            get { return mForceToCheckList; }
        }

        public string RegisterExtensionToolPath
        {
            get { return mRegisterExtensionToolPath; }
            set { mRegisterExtensionToolPath = value; }
        }

        public string ShellExtensionDllPath
        {
            get { return mShellExtensionDllPath; }
            set { mShellExtensionDllPath = value; }
        }
    }
}
