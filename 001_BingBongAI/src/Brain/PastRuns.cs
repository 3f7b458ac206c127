using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace BingBongAI.Brain
{
    /// <summary>
    /// His log of earlier runs, kept in memories.json under the user's application data: newest
    /// first, at most 30, each a date and a short summary. The most recent few can be laid into
    /// the prompt. None of it touches the network.
    /// </summary>
    internal static class PastRuns
    {
        /// <summary>
        /// One run: when it was saved and a short summary of it.
        /// </summary>
        internal sealed class Run
        {
            /// <summary>
            /// When the run was saved, as day.month hours:minutes.
            /// </summary>
            public string Date { get; set; } = "";

            /// <summary>
            /// A short summary of the run.
            /// </summary>
            public string Summary { get; set; } = "";
        }

        /// <summary>
        /// The cap applied on every Add; older runs beyond it are dropped.
        /// </summary>
        private const int Stored = 30;
        /// <summary>
        /// Loaded from disk on first use and kept for the session; Add and Clear write the whole
        /// list back.
        /// </summary>
        private static List<Run>? s_runs;

        /// <summary>
        /// memories.json in BingBongAI under the user's application data.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BingBongAI", "memories.json");

        /// <summary>
        /// Every stored run, newest first.
        /// </summary>
        public static IReadOnlyList<Run> All => Runs;

        /// <summary>
        /// The newest runs, at most count of them.
        /// </summary>
        public static IEnumerable<Run> Recent(int count) => Runs.Take(Math.Max(0, count));

        /// <summary>
        /// Adds a run's summary at the front and saves the list.
        /// </summary>
        public static void Add(string summary)
        {
            if (string.IsNullOrWhiteSpace(summary))
            {
                return;
            }
            // Inserted at the front, keeping the list newest first for Recent. The date has no
            // year, so runs from different years show alike.
            Runs.Insert(0, new Run { Date = DateTime.Now.ToString("dd.MM HH:mm"), Summary = summary.Trim() });
            if (Runs.Count > Stored)
            {
                // Drops everything past the 30th; e.g. 31 runs lose the oldest one.
                Runs.RemoveRange(Stored, Runs.Count - Stored);
            }
            Save();
            Plugin.Log.LogInfo("Bing Bong will remember this run.");
        }

        /// <summary>
        /// Clears the mod's remembered state.
        /// </summary>
        public static void Clear()
        {
            Runs.Clear();
            Save();
        }

        /// <summary>
        /// The stored runs, loaded on first use.
        /// </summary>
        private static List<Run> Runs => s_runs ?? (s_runs = Load());

        /// <summary>
        /// Reads the stored runs; none when the file is missing or unreadable.
        /// </summary>
        private static List<Run> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file holding "null" gives an empty list rather than null.
                    return JsonConvert.DeserializeObject<List<Run>>(File.ReadAllText(FilePath)) ?? new List<Run>();
                }
            }
            catch (Exception ex)
            {
                // An unreadable file is treated as no memories, and the next save overwrites it.
                Plugin.Log.LogWarning("Could not read Bing Bong's memories of earlier runs: " + ex.Message);
            }
            return new List<Run>();
        }

        /// <summary>
        /// Writes the whole list back to the file.
        /// </summary>
        private static void Save()
        {
            try
            {
                // The folder under application data may not exist yet on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Runs, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // A failed save is only logged; the in-memory list keeps the change for this
                // session.
                Plugin.Log.LogWarning("Could not save Bing Bong's memories: " + ex.Message);
            }
        }
    }
}
