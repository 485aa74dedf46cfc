/*
 * Finds every folder below the one holding the running program, parses each file in them into
 * sections, and writes the results to a new randomly named folder beside the program. Main stores
 * the arguments and runs ProgramModule.ProgramModuleDefault. That method passes a ProgramModule
 * value through four stages in a fixed order: console setup, folder and file collection, removal
 * of files in folders holding a Meta marker, then per-file processing. Each stage stores its
 * result in one of the First to Fourth holders for later stages to read. Per file, a
 * ProgramControl value goes through ReadText, ParseForms and WriteOutput, each returning the
 * updated copy.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Core
{
    internal class Program
    {
        internal ProgramData Data;

        /// <summary>
        /// Set by Main before anything else. MakeProgramDefault builds a list from it, so it must
        /// be assigned before that call.
        /// </summary>
        internal static string[] ArgumentArray;

        /// <summary>
        /// Starts each file from a default control so no text or sections carry over between files.
        /// Each file that yields at least one section gets its own output folder.
        /// </summary>
        internal void ProcessFiles
        (
            string[] fileArray
        )
        {
            foreach (string fileValue in fileArray)
            {
                ProgramControl control;

                control = default;

                control.Current = fileValue;

                // The reassignments are needed because ProgramControl is a struct and each stage
                // returns an updated copy. ParseForms needs the Text that ReadText filled, and
                // WriteOutput needs the FormArray that ParseForms filled.
                control =
                    ReadText(control);
                control =
                    ParseForms(control);
                control =
                    WriteOutput(control);
            }
        }

        internal static ProgramControl ReadText
        (
            ProgramControl control
        )
        {
            // Reads the whole file as bytes and decodes them with Encoding.Default, the same
            // encoding WriteOutput uses for the string fields.
            using (FileStream stream = File.OpenRead(control.Current))
            {
                long totalLength = stream.Length;

                byte[] totalArray = new byte[totalLength];
                stream.Read(totalArray, 0, totalArray.Length);

                control.Text = Encoding.Default.GetString(totalArray);

                stream.Close();
                stream.Dispose();
            }
            return control;
        }

        /// <summary>
        /// Calls the parser from index 0. The parser moves i past each section it finds, so the
        /// scan continues after that section. When it finds none, no later index holds one either,
        /// so the scan stops there.
        /// </summary>
        internal static ProgramControl ParseForms
        (
            ProgramControl control
        )
        {
            List<Form> formList = new List<Form>();

            // Comparing with != is enough because the parser leaves i on a character inside the
            // text, so the increment reaches at most Text.Length. For empty text the loop does not
            // run and FormArray ends up empty.
            for (int i = 0; i != control.Text.Length; ++i)
            {
                Form form = Form.Runtime_MakeFormDefault(ref i, control.Text);
                if (form == null)
                {
                    break;
                }

                formList.Add(form);
            }

            control.FormArray = formList.ToArray();

            return control;
        }

        internal static ProgramControl WriteOutput
        (
            ProgramControl control
        )
        {
            // A file with no sections produces no output folder at all.
            if (control.FormArray.Length == 0)
            {
                return control;
            }

            // Output goes under the entry assembly's folder, which is the same tree CollectFiles
            // scans on later runs.
            string currentDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            // The random name serves as both the folder name and the stem of the data files.
            // ChangeExtension replaces its random extension, so a folder "abcd1234.xyz" holds
            // "abcd1234.txt" and "abcd1234.esc1024f8".
            string directory = Path.GetRandomFileName();
            string metaName = "Meta";
            string outputDirectory = Path.Combine(currentDirectory, directory);
            string outputFilename = Path.Combine(outputDirectory, directory);
            // The file named Meta marks this folder as output. FindMetaDirectory looks for it,
            // so later runs skip the folder.
            string outputMetaFilename = Path.Combine(outputDirectory, metaName);

            string outputTextExtension = Path.ChangeExtension(outputFilename, "txt");
            string outputMetaExtension = Path.ChangeExtension(outputMetaFilename, "txt");
            string outputBinaryExtension = Path.ChangeExtension(outputFilename, "esc1024f8");

            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            // Each output file is written only if it does not exist yet, so nothing already in the
            // folder is overwritten.
            if (!File.Exists(outputTextExtension))
            {
                using (StreamWriter writer = File.CreateText(outputTextExtension))
                {
                    foreach (Form item in control.FormArray)
                    {
                        // Writing a Form writes its ToString block, one block per section in parse
                        // order.
                        writer.WriteLine(item);
                    }

                    writer.Flush();
                    writer.Close();
                    writer.Dispose();
                }
            }

            // Binary layout: one record of eight 1024-byte slots per section, the records 8192
            // bytes apart. In a record each field starts at a fixed slot, at offsets 0, 1024, 2048
            // and so on up to 7168. The positions are 4-byte integers; the strings use
            // Encoding.Default with no length prefix; IsDebug is one byte. A string longer than
            // 1024 bytes is cut at the end of its slot.
            if (!File.Exists(outputBinaryExtension))
            {
                // Records are built in memory because seeking a MemoryStream past its end and then
                // writing fills the gap with zero bytes, so unused slot space reads as zeros.
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (BinaryWriter memoryWriter = new BinaryWriter(memoryStream))
                    {
                        int recordOffset = 0;

                        foreach (Form item in control.FormArray)
                        {
                            byte[] byteArrayOne;

                            // BitConverter gives the four bytes in the machine's byte order.
                            byteArrayOne = BitConverter.GetBytes(item.Data.PositionOneFirst);
                            memoryWriter.Seek(recordOffset, SeekOrigin.Begin);
                            memoryWriter.Write(byteArrayOne, 0, byteArrayOne.Length);

                            byte[] byteArrayTwo;

                            byteArrayTwo = BitConverter.GetBytes(item.Data.PositionTwoSecond);
                            memoryWriter.Seek(recordOffset + 1024, SeekOrigin.Begin);
                            memoryWriter.Write(byteArrayTwo, 0, byteArrayTwo.Length);

                            byte[] byteArrayThr;

                            byteArrayThr = BitConverter.GetBytes(item.Data.PositionThreeThird);
                            memoryWriter.Seek(recordOffset + 2048, SeekOrigin.Begin);
                            memoryWriter.Write(byteArrayThr, 0, byteArrayThr.Length);

                            byte[] byteHeaderArgumentOneFirst;

                            byteHeaderArgumentOneFirst = Encoding.Default.GetBytes(item.Data.HeaderArgumentOneFirst);
                            memoryWriter.Seek(recordOffset + 3072, SeekOrigin.Begin);
                            memoryWriter.Write(byteHeaderArgumentOneFirst, 0, Math.Min(byteHeaderArgumentOneFirst.Length, 1024));

                            byte[] byteHeaderArgumentTwoSecond;

                            byteHeaderArgumentTwoSecond = Encoding.Default.GetBytes(item.Data.HeaderArgumentTwoSecond);
                            memoryWriter.Seek(recordOffset + 4096, SeekOrigin.Begin);
                            memoryWriter.Write(byteHeaderArgumentTwoSecond, 0, Math.Min(byteHeaderArgumentTwoSecond.Length, 1024));

                            byte[] byteHeaderArgumentThreeThird;

                            byteHeaderArgumentThreeThird = Encoding.Default.GetBytes(item.Data.HeaderArgumentThreeThird);
                            memoryWriter.Seek(recordOffset + 5120, SeekOrigin.Begin);
                            memoryWriter.Write(byteHeaderArgumentThreeThird, 0, Math.Min(byteHeaderArgumentThreeThird.Length, 1024));

                            byte[] byteBodyContentSubstring;

                            byteBodyContentSubstring = Encoding.Default.GetBytes(item.Data.BodyContentSubstring);
                            memoryWriter.Seek(recordOffset + 6144, SeekOrigin.Begin);
                            memoryWriter.Write(byteBodyContentSubstring, 0, Math.Min(byteBodyContentSubstring.Length, 1024));

                            byte byteBoolean;

                            byteBoolean = Convert.ToByte(item.Data.IsDebug);
                            memoryWriter.Seek(recordOffset + 7168, SeekOrigin.Begin);
                            memoryWriter.Write(byteBoolean);

                            // The last record ends after its IsDebug byte, so the file is 8192 ×
                            // (n − 1) + 7169 bytes long; two sections give 15361 bytes.
                            recordOffset += 8192;
                        }

                        // The file is created only after every record is in memory, and the whole
                        // buffer goes to disk in one write.
                        using (FileStream stream = File.Create(outputBinaryExtension))
                        {
                            stream.Write(memoryStream.ToArray(), 0, (int) memoryStream.Length);

                            stream.Flush();
                            stream.Close();
                            stream.Dispose();
                        }

                        memoryWriter.Flush();
                        memoryWriter.Close();
                        memoryWriter.Dispose();
                    }

                    memoryStream.Flush();
                    memoryStream.Close();
                    memoryStream.Dispose();
                }
            }

            if (!File.Exists(outputMetaExtension))
            {
                // The text written is fixed. FindMetaDirectory looks only at the file name "Meta",
                // ignoring the extension.
                using (StreamWriter metaWriter = File.CreateText(outputMetaExtension))
                {
                    string metaData = String.Join("\n",
                        $"",
                        $"\tO:This is a meta file .",
                        $"",
                        $"\to:This file is for replacing purpose(s) ."
                    );
                    metaWriter.WriteLine(metaData);

                    metaWriter.Flush();
                    metaWriter.Close();
                    metaWriter.Dispose();
                }
            }

            return control;
        }

        public override string ToString()
            => Data.ToString();

        internal Program()
        {
        }
        
        ~Program()
        {
        }

        /// <summary>
        /// Stores the given list reference itself, so later changes to that list show up in Data.
        /// </summary>
        internal Program(List<string> argumentList,
            bool debug)
        {
            ProgramData data;

            data = default;

            data.ArgumentList = argumentList;

            if (debug)
            {
                data.IsDebug = true;
            }

            Data = data;
        }

        /// <summary>
        /// Stores the arguments where MakeProgramDefault reads them, then runs the whole pipeline
        /// through Bundle.
        /// </summary>
        internal static void Main
            (params string[] argumentArray)
        {
            ArgumentArray = argumentArray;

            Bundle();
        }

        internal static void Procedure()
        {
        }

        internal static void RunModule()
        {
            ProgramModule module =
                ProgramModule.ProgramModuleDefault();
        }

        internal static void Bundle()
        {
            Procedure();
            RunModule();
        }

        static Program()
        {
        }

        /// <summary>
        /// Returns the folders that directly contain a file whose name without extension is exactly
        /// "Meta", which is the marker written by WriteOutput.
        /// </summary>
        internal string[] FindMetaDirectory
        (
            string[] directoryArray
        )
        {
            List<string> list = new List<string>();

            foreach (string directoryValue in directoryArray)
            {
                bool metaDirectory = false;

                foreach (string fileValue in Directory.GetFiles(directoryValue))
                {
                    string fileValueFilenameWithoutExtension = Path.GetFileNameWithoutExtension(fileValue);
                    // The extension is ignored, so the Meta.txt written by WriteOutput matches.
                    // The loop keeps scanning after a match, which does not change the result.
                    if (!(fileValueFilenameWithoutExtension == "Meta"))
                    {
                        continue;
                    }

                    metaDirectory = true;
                }

                if (metaDirectory)
                {
                    list.Add(directoryValue);
                }
            }

            return list.ToArray();
        }

        internal IList DirectoryRecurseTraverseList
        (
            string directory
        )
        {
            Collection<string> collection = new Collection<string>();

            return DirectoryRecurseTraverseCollection
            (
                directory: directory,
                collection: collection
            );
        }

        /// <summary>
        /// Returns the descendants of directory as an array, in the same depth-first order.
        /// </summary>
        internal string[] DirectoryRecurseTraverse
        (
            string directory
        )
        {
            IList directoryList = DirectoryRecurseTraverseList(directory);

            string[] result = new string[directoryList.Count];

            directoryList.CopyTo
            (
                array: result,
                index: default
            );

            return result;
        }

        /// <summary>
        /// Adds each direct subfolder and then, recursively, its descendants, so every folder comes
        /// before its contents. The starting folder itself is never included.
        /// </summary>
        internal IList DirectoryRecurseTraverseCollection
        (
            string directory,
            Collection<string> collection
        )
        {
            foreach (string directoryValue in Directory.GetDirectories(directory))
            {
                collection.Add(directoryValue);

                IEnumerable<string> list = DirectoryRecurseTraverseCollection
                (
                    directory: directoryValue,
                    collection: collection
                ) as IEnumerable<string>;

                // After the first subfolder the method continues on a copy holding everything
                // found so far, so the collection passed in misses later additions. Callers must
                // use the returned list, as DirectoryRecurseTraverseList does.
                collection = new Collection<string>
                (
                    list: new List<string>(list)
                );
            }
            return collection;
        }

        /// <summary>
        /// Lists only the files directly inside each given folder. Since the input already holds
        /// every descendant folder, each file there appears once, while files in the starting
        /// folder itself are not listed.
        /// </summary>
        internal string[] FileCollect
        (
            string[] directoryArray
        )
        {
            List<string> list = new List<string>();

            foreach (string directoryValue in directoryArray)
            {
                string[] currentFileArray = Directory.GetFiles(directoryValue);

                foreach (string currentFileValue in currentFileArray)
                {
                    list.Add(currentFileValue);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Drops each file whose immediate parent folder has the same name as a meta folder. Only
        /// last path segments are compared, so a file in a subfolder of a meta folder is kept,
        /// while a file in any folder sharing a meta folder's name is dropped.
        /// </summary>
        internal string[] SkipMetaDirectoryFile
        (
            string[] fileArray,
            string[] metaDirectoryArray
        )
        {
            List<string> list = new List<string>();

            foreach (string currentFileValue in fileArray)
            {
                bool metaFile = false;

                string currentDirectoryValueName =
                    Directory.GetParent(currentFileValue).Name;

                foreach (string metaDirectoryValue in metaDirectoryArray)
                {
                    string metaDirectoryValueName =
                        Path.GetFileName(metaDirectoryValue);

                    if (!(currentDirectoryValueName == metaDirectoryValueName))
                    {
                        continue;
                    }

                    metaFile = true;
                }

                if (metaFile)
                {
                    continue;
                }

                list.Add(item: currentFileValue);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Builds the Program through ProgramSequence, which prints debug output when the flag is
        /// set, then records it in Policy.ProgramArrayList.
        /// </summary>
        internal static Program MakeProgramDefault(
            bool debug)
        {
            List<string> argumentList = new List<string>(ArgumentArray);

            Program result = new ProgramSequence(
                argumentList: argumentList, debug).Result;

            Policy.ProgramArrayList.Add(result);

            return result;
        }

        internal static Program Runtime_MakeProgramDefault()
        {
            return MakeProgramDefault(Policy.ProgramDebugPolicy);
        }
    }


    internal struct ProgramData
    {
        internal List<string> ArgumentList;

        internal bool IsDebug;

        /// <summary>
        /// Prints the count and then each argument on its own line. ArgumentList must not be null,
        /// which holds for a Program made through MakeProgramDefault.
        /// </summary>
        public override string ToString()
            => String.Join("\n",
                $"Program :: ProgramData {{",
                $".data",
                $"\t~01 ArgumentList: . . . [{ArgumentList.Count}]",
                $"\t~02 IsDebug: {IsDebug}",
                $"}}",
                $"",
                $"~10 ArgumentList:",
                $"{String.Join("\n", ArgumentList)}"
            );
    }


    /// <summary>
    /// Passed by value through the stages, and each stage fills one holder and returns the updated
    /// copy. The reassignments in ProgramModuleDefault are what carry results forward.
    /// </summary>
    internal struct ProgramModule
    {
        internal Program Program;
        internal ProgramFirst First;
        internal ProgramSecond Second;
        internal ProgramThird Third;
        internal ProgramFourth Fourth;

        /// <summary>
        /// Order matters: CollectFiles needs First.CurrentDirectory, SkipMetaDirectories needs
        /// Second, and ProcessFiles needs Third.
        /// </summary>
        internal static ProgramModule ProgramModuleDefault()
        {
            ProgramModule module = default;
            module.Program = Core.Program.Runtime_MakeProgramDefault();

            module =
                Initialize(module);
            module =
                CollectFiles(module);
            module =
                SkipMetaDirectories(module);
            module =
                ProcessFiles(module);

            return module;
        }

        internal static ProgramModule Initialize
        (
            ProgramModule module
        )
        {
            // The buffer is set before the window so the 100 by 30 window fits inside the 120 by
            // 1000 buffer.
            Console.BufferWidth = 120;
            Console.BufferHeight = 1000;
            Console.SetBufferSize(Console.BufferWidth, Console.BufferHeight);

            Console.WindowWidth = 100;
            Console.WindowHeight = 30;
            Console.SetWindowSize(Console.WindowWidth, Console.WindowHeight);

            Console.ResetColor();

            Console.BackgroundColor = ConsoleColor.Blue;
            Console.ForegroundColor = ConsoleColor.Yellow;
            // Clearing after setting the colours paints the whole window with the new background.
            Console.Clear();

            // The program's own folder is the root of the scan in CollectFiles and the parent of
            // each output folder.
            string currentFilenameWithPath =
                Assembly.GetEntryAssembly().Location;

            string currentDirectory =
                Path.GetDirectoryName(currentFilenameWithPath);

            ProgramFirst first =
                new ProgramFirst(currentDirectory, currentFilenameWithPath);

            module.First = first;

            return module;
        }

        internal static ProgramModule CollectFiles
        (
            ProgramModule module
        )
        {
            string[] directoryArray =
                module.Program.DirectoryRecurseTraverse
                (
                    directory: module.First.CurrentDirectory
                );

            string[] fileArray =
                module.Program.FileCollect(directoryArray);

            ProgramSecond second =
                new ProgramSecond(directoryArray, fileArray);

            module.Second = second;

            return module;
        }

        internal static ProgramModule SkipMetaDirectories
        (
            ProgramModule module
        )
        {
            // Meta folders are looked for among all collected folders, including output folders
            // from earlier runs.
            string[] metaDirectoryArray =
                module.Program.FindMetaDirectory(module.Second.DirectoryArray);

            string[] updatedFileArray =
                module.Program.SkipMetaDirectoryFile(module.Second.FileArray, metaDirectoryArray);

            ProgramThird third = new ProgramThird(metaDirectoryArray, updatedFileArray);

            module.Third = third;

            return module;
        }

        internal static ProgramModule ProcessFiles
        (
            ProgramModule module
        )
        {
            // Prints every path to be processed before any file is read.
            foreach (string updatedFileValue in module.Third.UpdatedFileArray)
            {
                Console.WriteLine(updatedFileValue);
            }

            module.Program.ProcessFiles
            (
                fileArray: module.Third.UpdatedFileArray
            );

            // ProgramFourth holds no data.
            ProgramFourth fourth = new ProgramFourth();

            module.Fourth = fourth;

            return module;
        }
    }


    /// <summary>
    /// Holder filled by Initialize with the program's folder and its full file path.
    /// </summary>
    internal class ProgramFirst
    {
        internal string CurrentDirectory;
        internal string CurrentFilename;

        internal ProgramFirst(string currentDirectory, string currentFilename)
        {
            CurrentDirectory = currentDirectory;
            CurrentFilename = currentFilename;
        }

        ~ProgramFirst()
        {
        }
    }


    /// <summary>
    /// Holder filled by CollectFiles with all descendant folders and the files directly inside
    /// them.
    /// </summary>
    internal class ProgramSecond
    {
        internal string[] DirectoryArray;
        internal string[] FileArray;

        internal ProgramSecond(string[] directoryArray, string[] fileArray)
        {
            DirectoryArray = directoryArray;
            FileArray = fileArray;
        }

        ~ProgramSecond()
        {
        }
    }


    /// <summary>
    /// Holder filled by SkipMetaDirectories; UpdatedFileArray is the list that ProcessFiles works
    /// through.
    /// </summary>
    internal class ProgramThird
    {
        internal string[] MetaDirectoryArray;
        internal string[] UpdatedFileArray;

        internal ProgramThird(string[] metaDirectoryArray, string[] updatedFileArray)
        {
            MetaDirectoryArray = metaDirectoryArray;
            UpdatedFileArray = updatedFileArray;
        }

        ~ProgramThird()
        {
        }
    }


    internal class ProgramFourth
    {
        internal ProgramFourth()
        {
        }

        ~ProgramFourth()
        {
        }
    }


    /// <summary>
    /// Builds a Program from the argument list, printing the list first when debug is true.
    /// </summary>
    internal class ProgramSequence
    {
        internal static void Debug(List<string> argumentList, bool debug)
        {
            if (debug)
            {
                string debugString = String.Join("\n",
                    $"Program :: ProgramSequence {{",
                    $".debug",
                    $"\t~01 argumentList: . . . [{argumentList.Count}]",
                    $"\t~02 debug: {debug}",
                    $"}}",
                    $"",
                    $"~10 argumentList:",
                    $"{String.Join("\n", argumentList)}"
                );

                Console.Out.WriteLine(debugString);
            }
        }

        internal Program Result { get; set; } = null;

        internal ProgramSequence(List<string> argumentList, bool debug)
        {
            Debug(argumentList, debug);

            Result = new Program(argumentList, debug);
        }
        
        ~ProgramSequence()
        {
        }
    }


    /// <summary>
    /// Per-file state passed by value: Current is the path, Text the decoded content, and FormArray
    /// the parsed sections.
    /// </summary>
    internal struct ProgramControl
    {
        internal string Current;

        internal string Text;

        internal Form[] FormArray;
    }
}
