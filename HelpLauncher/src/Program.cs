using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Opens the bundled HTML help page with the default viewer.
/// </summary>
internal static class HelpLauncher
{
   [STAThread]
   private static void Main()
   {
      try
      {
         // Uses the launcher's own folder, not the working directory.
         string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
         string helpPath = Path.Combine(baseDirectory, "Data", "help.html");

         var startInfo = new ProcessStartInfo(helpPath);
         // Required so the shell opens the HTML file in its default viewer instead of executing
         // it.
         startInfo.UseShellExecute = true;

         Process.Start(startInfo);
      }
      catch
      {
      }
   }
}
