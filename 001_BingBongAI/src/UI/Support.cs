using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BingBongAI.UI;

/// <summary>Donation links, the feedback form, and the message the player gets once in a while: after a few lines of chat
/// and then again a week later, never the first time the mod is used, and never on top of the guinea pig mod's message.</summary>
internal static class Support
{
    public const string DonationAlerts = "https://donations.example/supportpage1";
    public const string DeStream = "https://destream.example/live/SupportPage/donate";

    /// How long to wait for the second message.
    private static readonly TimeSpan SecondAfter = TimeSpan.FromDays(7);

    /// How recently the guinea pig mod has to have shown its message for ours to be held back.
    private static readonly TimeSpan AfterPigsWindow = TimeSpan.FromDays(1);

    /// The first message waits until the player has really started talking.
    private const int FirstAfterLines = 30;

    private sealed class State
    {
        public int Lines { get; set; }
        public int TimesShown { get; set; }
        public DateTime? FirstShown { get; set; }
    }

    private static State s_state;
    private static Texture2D s_picture;

    public static string FeedbackForm
        => Lang.Current switch
        {
            "ru" => "https://forms.example/feedback-ru",
            "zh-hans" => "https://forms.example/feedback-zh-hans",
            "zh-hant" => "https://forms.example/feedback-zh-hant",
            _ => "https://forms.example/feedback",
        };

    private static string FilePath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BingBongAI", "support.json");

    private static string PigsFilePath
        => Path.Combine(Paths.ConfigPath, "GalteTo.GuineaPigsAndTreats.state.json");

    /// <summary>
    /// The first access reads the file; later calls use the cached state, so every save writes back
    /// this same object.
    /// </summary>
    private static State Current => s_state ??= Load();

    /// <summary>Counts a line of chat. The counting stops once the first message is due, so a player who never sees the
    /// window does not accumulate an infinite count while waiting.</summary>
    public static void CountLine()
    {
        State state = Current;
        // Counting stops at the threshold or after the first show, so the file is written at most
        // thirty times for lines.
        if (state.TimesShown > 0 || state.Lines >= FirstAfterLines)
            return;
        state.Lines++;
        // Saved on every counted line, so the count survives a restart partway through.
        Save();
    }

    /// <c>0</c>, or which of the two messages is due (<c>1</c> the first, <c>2</c> the one a week later).
    public static int Due()
    {
        State state = Current;
        int due;
        if (state.TimesShown == 0 && state.Lines >= FirstAfterLines)
            due = 1;
        else if (state.TimesShown == 1 && state.FirstShown is { } first && DateTime.UtcNow - first >= SecondAfter)
            due = 2;
        else
            due = 0;

        // The guinea pig file is only read when a message is due. Holding back consumes nothing,
        // so the same message is offered again on a later poll.
        return due > 0 && PigsWindowRecently() ? 0 : due;
    }

    public static void MarkShown()
    {
        State state = Current;
        state.TimesShown++;
        // Only the first show stamps the time; the week for the second message counts from it.
        if (state.TimesShown == 1) state.FirstShown = DateTime.UtcNow;
        Save();
    }

    public static void Open(string url)
    {
        Plugin.Verbose("Opening " + url);
        Application.OpenURL(url);
    }

    /// <summary>A picture of a dog, drawn under the message.</summary>
    public static Texture2D? Picture()
    {
        if (s_picture != null)
            return s_picture;
        try
        {
            using Stream? stream = typeof(Support).Assembly.GetManifestResourceStream("UI.support.jpg");
            if (stream == null)
                return null;
            // Sizing the buffer from Length assumes a seekable stream. Read may return fewer bytes
            // than asked, hence the loop.
            byte[] bytes = new byte[stream.Length];
            int read = 0;
            while (read < bytes.Length)
            {
                int n = stream.Read(bytes, read, bytes.Length - read);
                if (n <= 0)
                    break;
                read += n;
            }
            // The 2×2 size is a placeholder; LoadImage replaces it with the image's own size.
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, false)
            {
                name = "BingBongAI support",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            // On failure s_picture stays null, so the next call tries again.
            if (!ImageConversion.LoadImage(texture, bytes))
                return null;
            s_picture = texture;
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("Could not load the support picture: " + error.Message);
        }
        return s_picture;
    }

    private static bool PigsWindowRecently()
    {
        try
        {
            if (!File.Exists(PigsFilePath))
                return false;
            JObject root = JObject.Parse(File.ReadAllText(PigsFilePath));
            // A missing or null TimesShown compares as false. The file's write time stands in for
            // when that mod last showed its message: written 20 hours ago is inside the one-day
            // window, 25 hours ago is not.
            return (int?)root["TimesShown"] > 0
                   && DateTime.UtcNow - File.GetLastWriteTimeUtc(PigsFilePath) < AfterPigsWindow;
        }
        catch (Exception error)
        {
            Plugin.Verbose("Could not read the guinea pig mod's state: " + error.Message);
            // An unreadable file counts as no recent message, so ours is not blocked by it.
            return false;
        }
    }

    private static State Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonConvert.DeserializeObject<State>(File.ReadAllText(FilePath)) ?? new State();
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("Could not read " + FilePath + ": " + error.Message);
        }
        return new State();
    }

    private static void Save()
    {
        try
        {
            // The folder does not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Current, Formatting.Indented));
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("Could not save " + FilePath + ": " + error.Message);
        }
    }
}
