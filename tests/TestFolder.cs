using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace lockdetector.tests
{
    static class TestFolder
    {
        /// <summary>
        /// A new temporary folder holding the named files, each with a few bytes in it.
        /// </summary>
        public static string Create(params string[] files)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);

            foreach (string file in files)
                File.WriteAllText(Path.Combine(folder, file), "MZ");

            return folder;
        }

        /// <summary>
        /// Starts the stand-in Explorer under the given name, holding the files mapped, and waits
        /// until they are.
        /// </summary>
        public static Process StartHolder(string name, params string[] files)
        {
            string program = Path.Combine(Create(), name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "explorer"), program);

            Process holder = Process.Start(program, "\"" + string.Join("\" \"", files) + "\"");
            foreach (string file in files)
            {
                while (!File.ReadAllText("/proc/" + holder.Id + "/maps").Contains(file))
                    Thread.Sleep(10);
            }

            return holder;
        }
    }
}
