/*
 * Runs the host program under mono in a fresh temporary folder and checks what it prints and which
 * files it leaves behind. Lay copies the built files into a new folder and, when asked, runs the
 * program once so that a helper library already exists. Run starts the process and collects its
 * exit code and text. The tests then change the template's and helper's write times, delete the
 * template or break it, and check that the four calls are still printed and whether the helper was
 * rebuilt.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class ExampleTests
    {
        private const string Helper = "2af68d43ace5406f8162dd5d79b2496a_Proxy.dll";
        private const string Template = "ProxyDllTemplate.tpl";
        /// <summary>
        /// Expected output: one line per call, in the order Program invokes them. Output is
        /// compared after removing carriage returns, so lines end in "\n" only.
        /// </summary>
        private const string Calls =
            "RStO12_Tafel_5_V2019_1.GetLogicalNames 2af68d43ace5406f8162dd5d79b2496a 13.0.613.0\n" +
            "RStO12_Tafel_5_V2019_1.GetInputParameters 2af68d43ace5406f8162dd5d79b2496a 13.0.613.0\n" +
            "RStO12_Tafel_5_V2019_1.GetOutputParameters 2af68d43ace5406f8162dd5d79b2496a 13.0.613.0\n" +
            "RStO12_Tafel_5_V2019_1.Draw 2af68d43ace5406f8162dd5d79b2496a 13.0.613.0\n";

        // A fresh folder with Example.exe, Subassembly.dll and the template; withHelper runs it once to build the helper.
        private static string Lay(bool withHelper)
        {
            // The "N" format gives 32 hex digits without dashes, so each test works in its own
            // folder and never sees another test's helper.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string built = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in new string[] { "Example.exe", "Subassembly.dll", Template })
                File.Copy(Path.Combine(built, file), Path.Combine(dir, file));
            // This first run builds the helper, and a nonzero exit code fails the setup itself.
            if (withHelper)
                Assert.Equal(0, Run(dir, out _));
            return dir;
        }

        // Runs mono Example.exe in dir; returns its exit code, with standard output and error in output.
        private static int Run(string dir, out string output)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "Example.exe");
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Standard error is read in the background while standard output is read here, so
                // a full error pipe cannot block the child process while this thread waits on
                // output.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void FirstStartBuildsHelperAndForwardsTheFourCalls()
        {
            string dir = Lay(false);
            Assert.Equal(0, Run(dir, out string output));
            Assert.Equal(Calls, output.Replace("\r", ""));
            Assert.True(File.Exists(Path.Combine(dir, Helper)));
        }

        [Fact]
        public void HelperIsRebuiltOnlyWhenTemplateIsNewer()
        {
            string dir = Lay(true);
            string helper = Path.Combine(dir, Helper), template = Path.Combine(dir, Template);
            // An hour back keeps the two write times clearly apart.
            DateTime old = DateTime.Now.AddHours(-1);
            File.SetLastWriteTime(helper, old);
            File.SetLastWriteTime(template, DateTime.Now);
            Assert.Equal(0, Run(dir, out string output));
            Assert.Equal(Calls, output.Replace("\r", ""));
            Assert.NotEqual(old, File.GetLastWriteTime(helper));

            // Both files get the same time here, so the template is not newer, and the helper's
            // unchanged write time shows it was kept.
            File.SetLastWriteTime(template, old);
            File.SetLastWriteTime(helper, old);
            Assert.Equal(0, Run(dir, out output));
            Assert.Equal(Calls, output.Replace("\r", ""));
            Assert.Equal(old, File.GetLastWriteTime(helper));
        }

        [Fact]
        public void WithoutTemplateExistingHelperIsUsed()
        {
            string dir = Lay(true);
            File.Delete(Path.Combine(dir, Template));
            Assert.Equal(0, Run(dir, out string output));
            Assert.Equal(Calls, output.Replace("\r", ""));
        }

        [Fact]
        public void TemplateThatDoesNotCompileReportsCompilerErrors()
        {
            string dir = Lay(true);
            // Backdating the helper makes the template newer, which forces the broken source to be
            // compiled.
            File.SetLastWriteTime(Path.Combine(dir, Helper), DateTime.Now.AddHours(-1));
            File.WriteAllText(Path.Combine(dir, Template), "class {");
            Assert.NotEqual(0, Run(dir, out string output));
            Assert.Contains("Failed to compile assembly from source!", output);
            Assert.Contains("error CS", output);
            // After the failed compile, the helper from setup is no longer in the folder.
            Assert.False(File.Exists(Path.Combine(dir, Helper)));
        }
    }
}
