using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;

namespace BingBongAI.Secrets;

/// <summary>
/// Keeps the assistant's API keys on this computer.
/// They are encrypted with Windows DPAPI for the current user, so the file is useless if it is copied to another
/// account or another machine.
/// Where DPAPI is not available, the file is written only base64-encoded and a warning is logged.
/// </summary>
internal static class SecretStore
{
  private const string PlainMarker = "plain:";
  private static readonly byte[] s_entropy = Encoding.UTF8.GetBytes("BingBongAI.keys.v1");
  private static Dictionary<string, string> s_keys;

  public static string Folder { get; set; } = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BingBongAI");
  public static string FilePath => Path.Combine(Folder, "keys.dat");

  public static bool Unprotected { get; private set; }

  /// <summary>Set by the plugin so a failure can reach the game log.</summary>
  public static Action<string> LogWarning { get; set; }

  public static string Get(string presetId)
    => Keys.TryGetValue(presetId, out var key) && !string.IsNullOrEmpty(key) ? key : null;

  public static bool Has(string presetId) => Get(presetId) != null;

  public static void Set(string presetId, string key)
  {
    key = key?.Trim();
    if (string.IsNullOrEmpty(key)) Keys.Remove(presetId);
    else Keys[presetId] = key;
    Save();
  }

  /// <summary>The last four characters of a longer key, enough to tell which key the player pasted is stored.</summary>
  public static string Mask(string key) => string.IsNullOrEmpty(key) ? "" : "••••" + (key.Length > 8 ? key[^4..] : "");

  /// <summary>Called after the file was written by something else, so the next read is fresh.</summary>
  public static void Reload() => s_keys = null;

  private static Dictionary<string, string> Keys => s_keys ??= Load();

  private static Dictionary<string, string> Load()
  {
    try
    {
      if (!File.Exists(FilePath)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      var text = File.ReadAllText(FilePath).Trim();
      byte[] bytes;
      // A file written without DPAPI carries this prefix, so reading it never goes through DPAPI
      // and the store stays flagged as unprotected.
      if (text.StartsWith(PlainMarker, StringComparison.Ordinal))
      {
        Unprotected = true;
        bytes = Convert.FromBase64String(text[PlainMarker.Length..]);
      }
      else bytes = Unprotect(Convert.FromBase64String(text));
      var all = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(bytes));
      // Key lookups ignore case whatever comparer the JSON dictionary had; an empty or null file
      // gives an empty store.
      return new Dictionary<string, string>(all ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
    }
    catch (Exception e)
    {
      // Any read or decrypt failure, including a file from another user or machine, drops all keys
      // instead of failing the caller.
      LogWarning?.Invoke("Could not read the saved keys (" + e.GetType().Name + "); enter them again in the settings.");
      return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
  }

  private static void Save()
  {
    Directory.CreateDirectory(Folder);
    // Serialising Keys loads the existing file first if it has not been read, so one Set does not
    // wipe the other keys.
    var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Keys));
    string text;
    try
    {
      text = Convert.ToBase64String(Protect(plain));
      Unprotected = false;
    }
    catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or ExternalException)
    {
      // No DPAPI (Linux): the file is readable by every process of the profile. Better a warned developer box
      // than silently refusing to keep the key that was just typed.
      LogWarning?.Invoke("Windows key protection (DPAPI) is not available; the key file is only obfuscated.");
      text = PlainMarker + Convert.ToBase64String(plain);
      Unprotected = true;
    }
    var file = FilePath;
    var tmp = file + ".tmp";
    // Written to a side file first so a crash while writing leaves the previous keys.dat in place.
    File.WriteAllText(tmp, text);
    if (File.Exists(file)) File.Delete(file);
    File.Move(tmp, file);
  }

  private static byte[] Protect(byte[] plain) => Crypt(plain, protect: true);
  private static byte[] Unprotect(byte[] cipher) => Crypt(cipher, protect: false);

  private static byte[] Crypt(byte[] input, bool protect)
  {
    var data = ToBlob(input);
    // The entropy must be the same bytes for protect and unprotect, or existing files stop
    // decrypting.
    var entropy = ToBlob(s_entropy);
    var output = new DataBlob();
    try
    {
      var ok = protect
          ? CryptProtectData(ref data, "BingBongAI", ref entropy, IntPtr.Zero, IntPtr.Zero,
              CryptProtectUiForbidden, ref output)
          : CryptUnprotectData(ref data, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero,
              CryptProtectUiForbidden, ref output);
      if (!ok) throw new ExternalException("DPAPI failed", Marshal.GetLastWin32Error());
      var bytes = new byte[output.Size];
      Marshal.Copy(output.Data, bytes, 0, output.Size);
      return bytes;
    }
    finally
    {
      Marshal.FreeHGlobal(data.Data);
      Marshal.FreeHGlobal(entropy.Data);
      // DPAPI allocates the output with LocalAlloc, so it is released with LocalFree and not
      // FreeHGlobal.
      if (output.Data != IntPtr.Zero) LocalFree(output.Data);
    }
  }

  private static DataBlob ToBlob(byte[] bytes)
  {
    // At least one byte is allocated so an empty input still gets a valid pointer to free.
    var blob = new DataBlob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1)) };
    Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
    return blob;
  }

  private const int CryptProtectUiForbidden = 0x1;

  [StructLayout(LayoutKind.Sequential)]
  private struct DataBlob { public int Size; public IntPtr Data; }

  [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool CryptProtectData(ref DataBlob dataIn, string description, ref DataBlob entropy,
      IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

  [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
      IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

  [DllImport("kernel32.dll")]
  private static extern IntPtr LocalFree(IntPtr memory);
}
