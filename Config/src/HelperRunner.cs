/*
 * Finds a folder of PowerShell helper scripts, lists its .ps1 files as a numbered console menu,
 * reads the user's choice and runs that script through PowerShellHelper. It looks first in a
 * Helpers folder beside the running program, then in the install folder under Program Files (x86).
 */
using System;
using System.IO;
using System.Linq;
using ProcessManager;

namespace Config
{
    /// <summary>
    /// Provides functionality to locate and run helper PowerShell scripts.
    /// </summary>
    internal static class HelperRunner
    {
        /// <summary>
        /// Displays available PowerShell helper scripts and allows the user to select and run one.
        /// </summary>
        public static void ChooseAndRunScript()
        {
            try
            {
                string scriptsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Helpers");
                if (!Directory.Exists(scriptsDirectory))
                {
                    // Used when the tool runs outside the install folder. If neither folder
                    // exists, the method prints a message and returns.
                    string altPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ValneLin JalnoTec", "Helpers");
                    if (Directory.Exists(altPath))
                    {
                        scriptsDirectory = altPath;
                    }
                    else
                    {
                        Console.WriteLine("Helpers directory not found.");
                        return;
                    }
                }


                // The menu numbers and the index used below both come from this one list, so they
                // stay in step.
                var scriptFiles = Directory.GetFiles(scriptsDirectory, "*.ps1").ToList();
                if (scriptFiles.Count == 0)
                {
                    Console.WriteLine("No .ps1 files found in Helpers directory.");
                    return;
                }

                Console.WriteLine("Choose a script to run:");
                for (int i = 0; i < scriptFiles.Count; i++)
                {
                    Console.WriteLine($"{i + 1}: {Path.GetFileName(scriptFiles[i])}");
                }

                Console.Write("Enter the number of the script to run: ");
                // The menu is 1-based. With three scripts, "2" picks scriptFiles[1], while "0",
                // "4", text or end of input are rejected.
                if (int.TryParse(Console.ReadLine(), out int scriptNumber) && scriptNumber >= 1 && scriptNumber <= scriptFiles.Count)
                {
                    var selectedScriptPath = scriptFiles[scriptNumber - 1];
                    Console.WriteLine("Running script: " + Path.GetFileName(selectedScriptPath));
                    PowerShellHelper.RunPowerShellScript(selectedScriptPath);
                }
                else
                {
                    Console.WriteLine("Invalid choice.");
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown in the try block, including one from RunPowerShellScript,
                // is only printed here.
                Console.WriteLine("Error in ChooseAndRunScript: " + ex.Message);
            }
        }
    }
}
