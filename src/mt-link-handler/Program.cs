using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MtLinkHandler {
  class Program {

    const int MT_STEAM_APP_ID = 1102190;

    static void Main(string[] args) {
      if (args.Length < 1) {
        MessageBox.Show("This program should run when a Monster Train link is clicked. It is not mean to be run directly.", "Error", MessageBoxButtons.OK);
        return;
      } else if (!args[0].StartsWith("monstertrain://")) {
        MessageBox.Show("The first parameter does not look like a Monster Train link. Aborting.", "Error", MessageBoxButtons.OK);
        return;
      }

      string platformExePath = GetGogExePath();
      if (string.IsNullOrEmpty(platformExePath)) {
        MessageBox.Show("Cannot find GOG Galaxy on your system. Cannot launch Monster Train link.", "Error", MessageBoxButtons.OK);
        return;
      }

      // Write the link to a temporary file, which the game will check for.
      WriteToFile(args[0]);

      // If the game is not running already, launch it. Otherwise, assume it will see the
      // link on its own.
      if (!IsGameRunning()) {
        LaunchGame(platformExePath, "/command=runGame /gameId=1304291300");
        return;
      }
    }

    static string GetSteamExePath() {
      return GetPlatformExePath(@"HKEY_CURRENT_USER\Software\Classes\steam\Shell\Open\Command");
    }

    static string GetGogExePath() {
      return GetPlatformExePath(@"HKEY_CURRENT_USER\Software\Classes\goggalaxy\shell\open\command");
    }

    static string GetPlatformExePath(string regKey) {
      string openCommand = (string)Registry.GetValue(regKey, "", null);
      if (openCommand != null) {
        // Expects the value to begin with a quoted path, e.g. "C:\a.exe" %1: the closing quote is
        // at index 9, so Substring(1, 8) yields C:\a.exe.
        int endOfExePath = openCommand.IndexOf('"', 1);
        return openCommand.Substring(1, endOfExePath - 1);
      }
      return null;
    }

    static bool IsGameRunning() {
      // The lookup name drops the extension, giving "MonsterTrain". The module file name check
      // then requires an exact, case-sensitive match.
      foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("MonsterTrain.exe"))) {
        try {
          if (Path.GetFileName(p.MainModule.FileName).Equals("MonsterTrain.exe")) {
            return true;
          }
        } catch { }
      }

      return false;
    }

    static void LaunchGame(string platformExePath, string arguments) {
      new Process() {
        StartInfo = {
          FileName = platformExePath,
          Arguments = arguments
        }
      }.Start();
    }

    static void WriteToFile(string text) {
      // Overwrites any earlier link in the user's temp folder, so only the latest link is kept.
      string path = Path.Combine(Path.GetTempPath(), "link.mtdl");
      using (StreamWriter outputFile = new StreamWriter(path)) {
        outputFile.WriteLine(text);
      }
    }
  }
}
