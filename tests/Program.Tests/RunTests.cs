/*
 * Runs the program end to end on a folder of text files and checks what it writes. Run starts the
 * program with the given folder as its working directory. It fails the test on a nonzero exit
 * code, using standard error as the message, and returns the trimmed, non-empty lines of standard
 * output, which the test compares with the input paths. Write creates the folder if needed and
 * returns the file's full path. The test checks the text and fixed-slot binary output of two
 * sectioned files, then runs a second time to see that the first outputs are not read as input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// Runs the built Program.exe under Mono in a temporary folder of its own, since it scans
    /// every folder below its executable.
    /// </summary>
    public class RunTests
    {
        private static string[] Run(string directory)
        {
            // mono is started directly, with no shell, so that its streams can be redirected.
            ProcessStartInfo info = new ProcessStartInfo("mono", "Program.exe")
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["TERM"] = "dumb";

            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                // Standard error becomes the failure message, so a crash shows its cause.
                Assert.True(process.ExitCode == 0, error);

                // Trimming drops the carriage return that a Windows-style line ending would leave
                // before each '\n'.
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Trim()).ToArray();
            }
        }

        private static string Write(string directory, string name, string text)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name);
            File.WriteAllText(path, text);

            return path;
        }

        [Fact]
        public void RunWritesOneOutputFolderPerFileWithSectionsAndSkipsThemLater()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(root);
            // The program scans the folders below its own executable, so its assembly is copied
            // into the fresh root rather than run from the build folder.
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(root, "Program.exe"));

            string two = Write(Path.Combine(root, "input"), "two.txt",
                "x .a b c, hello there ..... .d e, world  .....");
            // none.txt is still printed in the run's output but gets no output folder.
            string none = Write(Path.Combine(root, "input"), "none.txt", "no sections here, at all");
            // 1100 characters is more than a 1024-byte slot holds, so this body tests truncation.
            string longBody = new string('b', 1100);
            string nested = Write(Path.Combine(root, "input", "deeper"), "one.txt", ".h1 h2 h3, " + longBody + " .....");
            string[] inputs = { two, none, nested };

            // Every input file, sectioned or not, is printed once, in any order.
            Assert.Equal(inputs.OrderBy(path => path), Run(root).OrderBy(path => path));

            string[] outputs = Directory.GetDirectories(root).Where(path => path != Path.Combine(root, "input")).ToArray();
            // One output folder each for two.txt and one.txt, and none for none.txt.
            Assert.Equal(2, outputs.Length);

            Func<string, string> textOf = path => File.ReadAllText(
                Path.Combine(path, Path.GetFileNameWithoutExtension(path) + ".txt"));
            string twoOutput = outputs.Single(path => textOf(path).Contains("world"));
            string twoText = textOf(twoOutput);
            // First section: the dot of '.a' is at 2, the comma at 8, and the first dot of the
            // closing run at 22.
            Assert.Contains("\t~01 PositionOneFirst: 2\n", twoText);
            Assert.Contains("\t~02 PositionTwoSecond: 8\n", twoText);
            Assert.Contains("\t~03 PositionThreeThird: 22\n", twoText);
            Assert.Contains("\t~04 HeaderArgumentOneFirst: .a\n\t~05 HeaderArgumentTwoSecond: b\n", twoText);
            // The second section starts at 28, with its comma at 32 and its closing run at 41.
            // 'world' comes out without the two spaces that follow it.
            Assert.Contains("\t~01 PositionOneFirst: 28\n", twoText);
            Assert.Contains("\t~06 HeaderArgumentThreeThird: \n\t~07 BodyContentSubstring: world\n", twoText);

            // Each output folder gets a Meta.txt, which marks it for skipping on later runs.
            Assert.All(outputs, path => Assert.True(File.Exists(Path.Combine(path, "Meta.txt"))));
            string longOutput = outputs.Single(path => textOf(path).Contains("\t~07 BodyContentSubstring: " + longBody + "\n"));

            // The binary file holds a record of fixed 1024-byte slots per section, 8192 bytes
            // apart, with nothing left of the longer first section in the second record.
            Func<string, byte[]> binaryOf = path => File.ReadAllBytes(
                Path.Combine(path, Path.GetFileNameWithoutExtension(path) + ".esc1024f8"));
            byte[] binary = binaryOf(twoOutput);
            // Slots 0 to 2 hold the three positions as 32-bit ints, slots 3 to 5 the header
            // tokens, slot 6 the body and slot 7 a one-byte flag. The last record ends right after
            // that byte, which gives 8192 + 7169.
            Assert.Equal(8192 + 7169, binary.Length);
            Assert.Equal(2, BitConverter.ToInt32(binary, 0));
            // Strings are ASCII and end with a zero byte inside their slot.
            Assert.Equal("hello there\0", Encoding.ASCII.GetString(binary, 6144, 12));
            Assert.Equal(28, BitConverter.ToInt32(binary, 8192));
            Assert.Equal(32, BitConverter.ToInt32(binary, 8192 + 1024));
            Assert.Equal(41, BitConverter.ToInt32(binary, 8192 + 2048));
            Assert.Equal(".d\0", Encoding.ASCII.GetString(binary, 8192 + 3072, 3));
            Assert.Equal("e\0", Encoding.ASCII.GetString(binary, 8192 + 4096, 2));
            // The empty third header token leaves its slot starting with a zero byte.
            Assert.Equal(0, binary[8192 + 5120]);
            Assert.Equal("world\0", Encoding.ASCII.GetString(binary, 8192 + 6144, 6));
            Assert.Equal(0, binary[8192 + 7168]);

            // A body longer than its slot is cut there, so the debug flag after it stays intact.
            binary = binaryOf(longOutput);
            Assert.Equal(7169, binary.Length);
            // The body slot's 1024 bytes are filled entirely from the body, with no zero
            // terminator left in it.
            Assert.Equal(longBody.Substring(0, 1024), Encoding.ASCII.GetString(binary, 6144, 1024));
            Assert.Equal(0, binary[7168]);

            Assert.Equal(inputs.OrderBy(path => path), Run(root).OrderBy(path => path));
            // The second run prints the same three inputs and adds exactly two folders, giving
            // four outputs beside input, so the first run's output folders produced nothing new.
            Assert.Equal(4, Directory.GetDirectories(root).Length - 1);

            Directory.Delete(root, true);
        }
    }
}
