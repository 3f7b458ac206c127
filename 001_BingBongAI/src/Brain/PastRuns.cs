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
            /// Gets or sets summary.
            /// </summary>
            /// <value>
            /// The summary.
            /// </value>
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
        /// Gets file path.
        /// </summary>
        /// <value>
        /// The file path.
        /// </value>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BingBongAI", "memories.json");

        /// <summary>
        /// Gets all.
        /// </summary>
        /// <value>
        /// All.
        /// </value>
        public static IReadOnlyList<Run> All => Runs;

        /// <summary>
        /// Runs the operation that this API documents.
        /// </summary>
        /// <param name="count">
        /// The count parameter.
        /// </param>
        /// <returns>
        /// The operation result.
        /// </returns>
        public static IEnumerable<Run> Recent(int count) => Runs.Take(Math.Max(0, count));

        /// <summary>
        /// Handles add for this component.
        /// </summary>
        /// <param name="summary">
        /// The summary parameter.
        /// </param>
        /// <returns>
        /// Nothing.
        /// </returns>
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
        /// <returns>
        /// Nothing.
        /// </returns>
        public static void Clear()
        {
            Runs.Clear();
            Save();
        }

        /// <summary>
        /// Gets runs.
        /// </summary>
        /// <value>
        /// The runs.
        /// </value>
        private static List<Run> Runs => s_runs ?? (s_runs = Load());

        /// <summary>
        /// Loads or creates load data for the mod.
        /// </summary>
        /// <returns>
        /// The load result.
        /// </returns>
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
        /// Handles save for this component.
        /// </summary>
        /// <returns>
        /// Nothing.
        /// </returns>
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
