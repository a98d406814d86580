/*
 * Writes text to a sibling .tmp file first and then swaps it into place, copying any existing file
 * to .bak beforehand. Where File.Replace throws, it falls back to a plain overwrite from the
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace ValheimUnified;
internal static class AtomicFile {
  private static readonly HashSet<string> warned = new HashSet<string>();
  internal static void Write(string path, string text) {
    string temp = path + ".tmp", backup = path + ".bak";
    File.WriteAllText(temp, text);
    if (!File.Exists(path)) { File.Move(temp, path); return; }
    File.Copy(path, backup, true);
    try { File.Replace(temp, path, null); }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException) {
      // warned makes this warning appear once per path for the life of the process.
      if (warned.Add(path)) Plugin.Log.LogWarning("Atomic file replacement unavailable for " + Path.GetFileName(path) + ": " + ex.Message + "; using backup + copy; previous data kept in .bak");
      File.Copy(temp, path, true);
      try { File.Delete(temp); } catch (Exception cleanup) { Plugin.Log.LogWarning("Temporary file cleanup: " + cleanup.Message); }
    }
  }
}
