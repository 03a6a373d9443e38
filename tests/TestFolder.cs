using System.IO;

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
    }
}
