/*
 * Patches a game client from the command line: Main hides the console window and runs a
 * FormPatcher, whose Shown handler calls RunPatchProcess on a background task. That routine checks
 * three arguments (a process id to wait on, a patch directory and the client directory), polls
 * until that process ends, empties the client directory and copies the patch tree into it,
 * printing each step. _Success records the outcome, and the button callback reads it after the
 * form closes to decide whether to start CommunityClient.exe from the client directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Patcher
{
    internal static class Program
    {
        /// <summary>
        /// These are nCmdShow values passed to ShowWindow.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);


        private static string[] _Args;
        /// <summary>
        /// This is set true only after the copy finishes and set false by ShowError; it is read on
        /// the UI thread when the button is clicked.
        /// </summary>
        private static bool _Success;

        static void Main(string[] args)
        {
            _Args = args;
            var handle = GetConsoleWindow();
            ShowWindow(handle, SW_HIDE);

            // Blocks until the form closes; the patch work starts from the form's Shown event, not
            // here.
            Application.Run(new FormPatcher(RunPatchProcess, BtnClose_OnClick));
        }

        private static void BtnClose_OnClick()
        {
            if (_Success)
            {
                // _Args[2] is already known to be an existing directory, since _Success can only
                // be true after every argument check passed.
                var path = Path.Combine(_Args[2], "CommunityClient.exe");
                Process.Start(path);
            }
        }

        private static void RunPatchProcess(Action<string> printLine, Action<string> showButton)
        {
            printLine("MedievaLands Windows Patcher (version 1.1)");
            
            // Each check below ends the routine through ShowError, which leaves _Success false so
            // the button only closes the window.
            if (_Args.Length != 3)
            {
                ShowError(printLine, showButton, $"Incorrect number of arguments; passed arg count was {_Args.Length}, expected 3.");
                return;
            }

            // arg[0] = id of client process to wait on.
            if (!int.TryParse(_Args[0], out var waitOnProcID))
            {
                ShowError(printLine, showButton, $"Could not get process ID from args (\"{_Args[0]}\").");
                return;
            }

            // arg[1] = patch-data directory
            if (!Directory.Exists(_Args[1]))
            {
                ShowError(printLine, showButton, $"Update directory does not exist (\"{_Args[1]}\").");
                return;
            }

            // arg[2] = client directory
            if (!Directory.Exists(_Args[2]))
            {
                ShowError(printLine, showButton, $"Client directory does not exist (\"{_Args[2]}\").");
                return;
            }

            // Wait for client to shut down
            while (ProcessExists(waitOnProcID))
            {
                Thread.Sleep(10);
            }

            printLine("Calling client program has shut down, patching in progress...");
            Thread.Sleep(500);

            // Apply patch
            try
            {
                CopyAndReplace(printLine, _Args[1], _Args[2]);
                
                printLine("Patch complete.");

                _Success = true;
                printLine("Press Start to open MedievaLands!");
                showButton("Start");
            }
            catch (Exception ex)
            {
                // Any exception from CopyAndReplace lands here, possibly after the client
                // directory was already partly cleared or copied.
                ShowError(printLine, showButton, $"Error patching: {ex.Message}");
            }
            
        }

        private static void PrintConsoleLine(string line)
        {
            Console.WriteLine(line);
        }

        private static bool ProcessExists(int id)
        {
            try
            {
                // GetProcessById throws when no process has that id; every exception is treated as
                // the process not running.
                return !Process.GetProcessById(id).HasExited;
            }
            catch
            {
                return false;
            }
        }

        private static void CopyAndReplace(Action<string> printLine, string pathSource, string pathDestination)
        {
            // A trailing separator is ensured so the destination can be joined to each
            // source-relative suffix by plain string concatenation.
            if (!pathDestination.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                pathDestination += Path.DirectorySeparatorChar;
            }

            // =============== CLEAN DESTINATION DIR ===============
            if (Directory.Exists(pathDestination))
            {
                printLine("Destination directory exists. Clearing...");

                var destDirectory = new DirectoryInfo(pathDestination);

                printLine("   ...Files...");
                // Top-level files are deleted first, then each subdirectory is removed
                // recursively, leaving the destination itself in place but empty.
                foreach (var file in destDirectory.EnumerateFiles())
                {
                    file.Delete();
                }

                printLine("   ...Directories...");
                foreach (var directory in destDirectory.EnumerateDirectories())
                {
                    directory.Delete(true);
                }

                printLine("   ...Done!");
            }
            else
            {
                printLine("Destination directory does not exist. Creating...");
                Directory.CreateDirectory(pathDestination);
                printLine("   ...Done!");
            }

            // =============== MERGE SOURCE INTO DEST ===============
            printLine("Patching...");

            // Create directories in destination
            printLine("   ...Directories...");
            // The relative part of each path is everything after pathSource's length, so
            // pathSource must be the exact prefix the enumeration returns. Directories are made
            // first so every File.Copy below has its target folder.
            foreach (var dirPath in Directory.GetDirectories(pathSource, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(pathDestination + dirPath.Substring(pathSource.Length));
            }

            // Copy files to directories in destination (overwriting if existing)
            printLine("   ...Files...");
            foreach (var newPath in Directory.GetFiles(pathSource, "*.*", SearchOption.AllDirectories))
            {
                File.Copy(newPath, pathDestination + newPath.Substring(pathSource.Length), true);
                printLine($"  {newPath}");
            }

            printLine("   ...Done!");
        }

        private static void ShowError(Action<string> printLine, Action<string> showCloseButton, string msg)
        {
            printLine($"Error: {msg}");
            printLine("Patching failed.");
            _Success = false;

            printLine("Press Close to terminate patcher process. This will not start MedievaLands.");
            // The caption becomes the button text; BtnClose_OnClick runs after that button is
            // clicked.
            showCloseButton("Close");
        }
    }
}
