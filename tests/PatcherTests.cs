/*
 * Drives the patcher end to end from xUnit: each test builds folders under its own temporary root
 * and passes Main a process ID, an update folder and a client folder. PatcherRun waits for the
 * window, reads the status text and button caption, and Click presses the button and waits for
 * Main to return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Patcher.Tests
{
    /// <summary>
    /// Runs the patcher as the client starts it: Program.Main with three arguments, on a thread of
    /// its own, then reads its window and clicks its button.
    /// </summary>
    public class PatcherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh random folder,
        /// which Dispose removes with all its contents.
        /// </summary>
        private readonly string _Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public PatcherTests()
        {
            Directory.CreateDirectory(_Root);
        }

        public void Dispose()
        {
            Directory.Delete(_Root, true);
        }

        [Fact]
        public void RefusesBadArguments()
        {
            var missing = Path.Combine(_Root, "missing");
            // Each case breaks one argument, so the log must name that exact fault.
            var cases = new[]
            {
                (new[] { "1", _Root }, "Error: Incorrect number of arguments; passed arg count was 2, expected 3."),
                (new[] { "abc", _Root, _Root }, "Error: Could not get process ID from args (\"abc\")."),
                (new[] { "1", missing, _Root }, $"Error: Update directory does not exist (\"{missing}\")."),
                (new[] { "1", _Root, missing }, $"Error: Client directory does not exist (\"{missing}\")."),
            };

            foreach (var (args, error) in cases)
            {
                var run = new PatcherRun(args);
                // The error must be followed directly by the failure line, joined with CRLF.
                Assert.Contains(error + "\r\nPatching failed.", run.Log);
                Assert.Equal("Close", run.Caption);
                // Clicking Close lets Main return before the next case opens another window.
                run.Click();
            }
        }

        [Fact]
        public void PatchesAndStartsClient()
        {
            var update = Path.Combine(_Root, "update");
            var client = Path.Combine(_Root, "client");
            Directory.CreateDirectory(Path.Combine(update, "data"));
            Directory.CreateDirectory(Path.Combine(client, "old"));
            File.WriteAllText(Path.Combine(update, "data", "update.dat"), "new level");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/CommunityClient.exe"), Path.Combine(update, "CommunityClient.exe"));
            File.WriteAllText(Path.Combine(client, "old.txt"), "old");
            File.WriteAllText(Path.Combine(client, "old", "x.txt"), "old");
            // This process exits after about a second, so the patcher receives the ID of a process
            // that is still running.
            var clientProcess = Process.Start("sleep", "1");

            // The update folder is given relative to the working folder, and its name recurs in a file's.
            var workingFolder = Environment.CurrentDirectory;
            // Restored only after the constructor, which returns once the window shows its result.
            Environment.CurrentDirectory = _Root;
            var run = new PatcherRun(clientProcess.Id.ToString(), "update", client);
            Environment.CurrentDirectory = workingFolder;
            Assert.True(clientProcess.HasExited);
            Assert.Contains("Patch complete.", run.Log);
            Assert.Equal("Start", run.Caption);
            // Tree compares relative paths, so equality also proves old.txt and the old folder
            // were removed from the client.
            Assert.Equal(Tree(update), Tree(client));
            foreach (var file in Directory.GetFiles(update, "*", SearchOption.AllDirectories))
            {
                // For the update.dat file under _Root, dropping the root and one separator leaves
                // update, data and update.dat joined by the separator, listed after two spaces.
                Assert.Contains($"  {file.Substring(_Root.Length + 1)}\r\n", run.Log);
                // Replace maps each update path to its client twin, since both folders sit
                // directly under _Root.
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(file.Replace(update, client)));
            }

            run.Click();
            var record = Path.Combine(client, "started.log");
            // Polls 100 times at 100 ms, about ten seconds, taking started.log as proof that the
            // click started the client.
            for (var i = 0; i < 100 && !File.Exists(record); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(record));
        }

        [Fact]
        public void FailedCopyStartsNothing()
        {
            var client = Path.Combine(_Root, "client");
            // The update folder lies inside the client folder, and the process has exited before
            // the patcher gets its ID.
            var update = Path.Combine(client, "update");
            Directory.CreateDirectory(update);
            var clientProcess = Process.Start("true");
            clientProcess.WaitForExit();

            var run = new PatcherRun(clientProcess.Id.ToString(), update, client);
            Assert.Contains("Error: Error patching: ", run.Log);
            Assert.Contains("Patching failed.", run.Log);
            Assert.Equal("Close", run.Caption);
            run.Click();
            // No entries remain, not even the nested update folder, and no started.log was
            // written.
            Assert.Empty(Directory.GetFileSystemEntries(client));
        }

        private static string[] Tree(string folder)
        {
            // Stripping the prefix keeps a leading separator, so the file x.txt in the client's
            // old folder becomes a separator followed by old, a separator and x.txt. Sorting
            // removes any dependence on enumeration order.
            return Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories)
                .Select(path => path.Substring(folder.Length)).OrderBy(path => path).ToArray();
        }

        private class PatcherRun
        {
            private readonly Thread _Thread;
            private readonly FormPatcher _Form;
            private readonly Button _Button;
            private Exception _Error;

            public string Log { get; }
            public string Caption { get; }

            public PatcherRun(params string[] args)
            {
                _Thread = new Thread(() =>
                {
                    try
                    {
                        // The array is wrapped so that it reaches Main as its single string[]
                        // parameter.
                        typeof(FormPatcher).Assembly.EntryPoint.Invoke(null, new object[] { args });
                    }
                    catch (TargetInvocationException ex)
                    {
                        // The unwrapped exception is kept for Click to assert on.
                        _Error = ex.InnerException;
                    }
                });
                // A background thread cannot keep the test process alive if Main never returns.
                _Thread.IsBackground = true;
                _Thread.Start();

                // Waits up to 300 × 100 ms, thirty seconds, for an open FormPatcher with a handle,
                // which Invoke needs.
                for (var i = 0; i < 300 && !(_Form?.IsHandleCreated ?? false); i++)
                {
                    Thread.Sleep(100);
                    _Form = Application.OpenForms.OfType<FormPatcher>().FirstOrDefault();
                }
                Assert.NotNull(_Form);
                _Button = (Button)_Form.Controls["btnEnd"];
                for (var i = 0; i < 300 && !OnWindowThread(() => _Button.Visible); i++)
                {
                    Thread.Sleep(100);
                }

                // The button must belong to the window's thread, or nothing paints it or delivers its clicks.
                Assert.False(OnWindowThread(() => _Button.InvokeRequired));
                // Log and Caption are snapshots taken once the button shows, and later changes are
                // not seen.
                Log = OnWindowThread(() => _Form.Controls["txtStatus"].Text);
                Caption = OnWindowThread(() => _Button.Text);
            }

            public void Click()
            {
                // BeginInvoke posts the click without blocking the test thread while the click
                // ends Main.
                _Form.BeginInvoke((MethodInvoker)(() => _Button.PerformClick()));
                Assert.True(_Thread.Join(30000), "Main did not return after the click.");
                Assert.Null(_Error);
            }

            private T OnWindowThread<T>(Func<T> read)
            {
                // Control.Invoke runs the delegate on the window's thread, blocks until it returns
                // and hands back its result as an object.
                return (T)_Form.Invoke(read);
            }
        }
    }
}
