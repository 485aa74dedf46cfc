/*
 * Checks the section parser and the meta-folder rules on small inputs. Form.MakeFormDefault takes
 * its start position by ref: it leaves the position alone when no section is found and moves it
 * onto the closing dot when one is, so a caller steps one past that dot before the next call.
 * Program.ParseForms is timed on a long tail of plain text. FindMetaDirectory's result is fed into
 * SkipMetaDirectoryFile.
 */
using System.IO;
using System.Linq;
using System.Diagnostics;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// The parser's rules through Form.MakeFormDefault, and the rules that keep earlier output
    /// folders from being parsed again.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Each case lacks one marker a section needs: a dot to start the header, a comma to end
        /// it, or the full run of five dots that closes the body.
        /// </summary>
        [Theory]
        [InlineData("no dot, here")]
        [InlineData("x .a b c no comma .....")]
        [InlineData("x .a b c, four dots ....")]
        public void ParserFindsNoSectionWhenAMarkerIsMissing(string text)
        {
            int position = 0;

            Assert.Null(Form.MakeFormDefault(ref position, text, false));
            // A failed parse must leave the position at its starting value.
            Assert.Equal(0, position);
        }

        [Fact]
        public void ParserKeepsThreeHeaderTokensAndLeavesPositionOnTheLastDot()
        {
            int position = 0;
            // The header starts at the dot at index 2, and 'd' is a fourth token that gets
            // dropped. The first five-dot run spans indexes 18 to 22.
            string text = "x .a b c d, hello ..... .e, f .....";
            Form form = Form.MakeFormDefault(ref position, text, false);

            Assert.Equal(".a", form.Data.HeaderArgumentOneFirst);
            Assert.Equal("c", form.Data.HeaderArgumentThreeThird);
            Assert.Equal("hello", form.Data.BodyContentSubstring);
            Assert.Equal(22, position);

            // Stepping past the closing dot starts the next call at the space at 23, so it finds
            // '.e' at 24.
            position++;
            form = Form.MakeFormDefault(ref position, text, false);

            Assert.Equal(24, form.Data.PositionOneFirst);
            Assert.Equal(".e", form.Data.HeaderArgumentOneFirst);
            // A header with one token leaves the other two as empty strings, not null.
            Assert.Equal(string.Empty, form.Data.HeaderArgumentTwoSecond);
            Assert.Equal(string.Empty, form.Data.HeaderArgumentThreeThird);
        }

        [Fact]
        public void ScanStopsAfterTheLastSectionInsteadOfParsingAtEveryLaterIndex()
        {
            ProgramControl control = default;
            // One section, then 96,000 characters that hold commas and single dots but no closing
            // run.
            control.Text = ".a, first ..... " + string.Concat(Enumerable.Repeat("Plain text, no section. ", 4000));

            Stopwatch watch = Stopwatch.StartNew();
            control = Program.ParseForms(control);

            Assert.Single(control.FormArray);
            // The five-second bound fails a scan that restarts the parse at every later index.
            Assert.True(watch.Elapsed.TotalSeconds < 5, watch.Elapsed.ToString());
        }

        [Fact]
        public void OnlyFoldersDirectlyHoldingMetaAreSkippedByTheirLastName()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string[] directoryArray =
            {
                Path.Combine(root, "withText"),
                Path.Combine(root, "withBare"),
                Path.Combine(root, "withMetadata"),
                Path.Combine(root, "parent"),
                Path.Combine(root, "parent", "child")
            };
            foreach (string directory in directoryArray)
            {
                Directory.CreateDirectory(directory);
            }
            // Only withText and withBare directly hold a file named Meta.txt or Meta. The parent
            // folder holds one only through child, and Metadata.txt does not count.
            File.WriteAllText(Path.Combine(directoryArray[0], "Meta.txt"), "");
            File.WriteAllText(Path.Combine(directoryArray[1], "Meta"), "");
            File.WriteAllText(Path.Combine(directoryArray[2], "Metadata.txt"), "");
            File.WriteAllText(Path.Combine(directoryArray[4], "Meta.txt"), "");

            Program program = new Program();
            string[] metaDirectoryArray = program.FindMetaDirectory(directoryArray);
            // The folders are removed before the asserts, so a failing assert leaves nothing
            // behind. The skip step below then works from path strings alone.
            Directory.Delete(root, true);

            Assert.Equal(new[] { directoryArray[0], directoryArray[1], directoryArray[4] }, metaDirectoryArray);

            string kept = Path.Combine(root, "withMetadata", "a.txt");
            // b.txt is dropped even though its path shares nothing with parent: its folder's last
            // name, child, matches a meta folder's last name. withMetadata was not found as a meta
            // folder, so its file is kept.
            string[] updated = program.SkipMetaDirectoryFile(new[]
            {
                Path.Combine(root, "withText", "a.txt"),
                Path.Combine(root, "elsewhere", "child", "b.txt"),
                kept
            }, metaDirectoryArray);

            Assert.Equal(new[] { kept }, updated);
        }
    }
}
