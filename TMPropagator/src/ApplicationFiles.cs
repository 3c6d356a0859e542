/*
 * Resolves the program's working directories as absolute paths one level above the executable's
 * base directory, and builds file paths inside them. The directory properties are read at call
 * time, so reassigning one redirects every later path lookup.
 */
using System;
using System.IO;

namespace GALNONIX.TMPropagator
{
    public class ApplicationFiles
    {
        /// <summary>
        /// Static initialisers run in textual order, so this field must stay above the properties
        /// that call CombinePaths; otherwise it would still be null when they run.
        /// </summary>
        public static readonly string ROOT_DIRECTORY = System.AppDomain.CurrentDomain.BaseDirectory;
        public static string ConfigDirectory { get; set; } = CombinePaths("..\\config", string.Empty);
        public static string DatabaseDirectory { get; set; } = CombinePaths("..\\dbfiles", string.Empty);
        public static string MessageLogDirectory { get; set; } = CombinePaths("..\\messageLogs", string.Empty);
        public static string StatisticsDirectory { get; set; } = CombinePaths("..\\statistics", string.Empty);
        public static string MonitoringArchiveDirectory { get; set; } = CombinePaths("..\\monitoringArchive", string.Empty);
        public static readonly string TEST_FILE_DIRECTORY = CombinePaths("..\\testdata", string.Empty);

        public static string GetConfigFileFullPath(string Filename)
        {
            return Path.Combine(ConfigDirectory, Filename);
        }
        public static string GetUserDatabaseFullPath()
        {
            return GetConfigFileFullPath("UserDatabaseV2.xml");
        }
        public static string GetDBFileFullPath(string Filename)
        {
            return Path.Combine(DatabaseDirectory, Filename);
        }

        /// <summary>
        /// Example: with a base directory "&lt;base&gt;\bin\", ("..\\config", "") combines to
        /// "&lt;base&gt;\bin\..\config", and GetFullPath collapses that to "&lt;base&gt;\config";
        /// an empty FileName leaves the relative part unchanged.
        /// </summary>
        private static string CombinePaths(string RelativePath, string FileName)
        {
            string combinedPath = Path.Combine(RelativePath, FileName);
            combinedPath = Path.Combine(ROOT_DIRECTORY, combinedPath);
            return Path.GetFullPath(combinedPath);
        }
    }
}
