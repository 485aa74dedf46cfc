/*
 * Scans text for sections made of a header that starts with a dot, a comma, a body and a run of
 * five dots, and turns each section into a Form. Form.Runtime_MakeFormDefault takes its debug flag
 * from Policy and passes the text and a start index to the FormSequence constructor. That
 * constructor does the search and, on success, moves the index by reference to the last of the
 * five dots. Each call's result, null included, is also appended to the shared
 * Policy.FormArrayList.
 */
using System;
using System.Linq;
using System.Collections;

namespace Core
{
    internal struct FormData
    {
        /// <summary>
        /// Absolute index of the dot that opens the header. PositionTwoSecond is the comma that
        /// ends the header, and PositionThreeThird is the first of the five dots that end the body.
        /// </summary>
        internal int PositionOneFirst;
        internal int PositionTwoSecond;
        internal int PositionThreeThird;

        /// <summary>
        /// Whitespace-separated header words, in order. A slot stays String.Empty when the header
        /// has fewer words, and words after the third are dropped.
        /// </summary>
        internal string HeaderArgumentOneFirst;
        internal string HeaderArgumentTwoSecond;
        internal string HeaderArgumentThreeThird;

        internal string BodyContentSubstring;
        
        internal bool IsDebug;

        /// <summary>
        /// Produces eleven lines: the title, the .data tag, eight numbered fields and a closing
        /// brace. WriteOutput writes this block once per section.
        /// </summary>
        public override string ToString()
            => String.Join("\n",
                $"Form :: FormData {{",
                $".data",
                $"\t~01 PositionOneFirst: {PositionOneFirst}",
                $"\t~02 PositionTwoSecond: {PositionTwoSecond}",
                $"\t~03 PositionThreeThird: {PositionThreeThird}",
                $"\t~04 HeaderArgumentOneFirst: {HeaderArgumentOneFirst}",
                $"\t~05 HeaderArgumentTwoSecond: {HeaderArgumentTwoSecond}",
                $"\t~06 HeaderArgumentThreeThird: {HeaderArgumentThreeThird}",
                $"\t~07 BodyContentSubstring: {BodyContentSubstring}",
                $"\t~08 IsDebug: {IsDebug}",
                $"}}"
            );
    }


    internal class Form
    {
        internal FormData Data;

        internal Form()
        {
        }
        
        ~Form()
        {
        }

        public override string ToString()
            => Data.ToString();

        /// <summary>
        /// Copies the arguments into a fresh FormData and stores it. IsDebug is only set to true
        /// here; when debug is false it keeps the default false.
        /// </summary>
        internal Form(int positionOneFirst, int positionTwoSecond, int positionThreeThird,
            string headerArgumentOneFirst, string headerArgumentTwoSecond, string headerArgumentThreeThird,
            string bodyContentSubstring, bool debug)
        {
            FormData data;

            data = default;

            data.PositionOneFirst = positionOneFirst;
            data.PositionTwoSecond = positionTwoSecond;
            data.PositionThreeThird = positionThreeThird;

            data.HeaderArgumentOneFirst = headerArgumentOneFirst;
            data.HeaderArgumentTwoSecond = headerArgumentTwoSecond;
            data.HeaderArgumentThreeThird = headerArgumentThreeThird;

            data.BodyContentSubstring = bodyContentSubstring;

            if (debug)
            {
                data.IsDebug = true;
            }

            Data = data;
        }

        /// <summary>
        /// Returns the Form found at or after position, or null when no complete section remains.
        /// The result is recorded in Policy.FormArrayList first, so that list grows by one entry
        /// per call, nulls included.
        /// </summary>
        internal static Form MakeFormDefault(ref int position, string text, bool debug)
        {
            Form result = new FormSequence(ref position, text, debug).Result;

            Policy.FormArrayList.Add(result);

            return result;
        }

        internal static Form Runtime_MakeFormDefault(ref int position, string text)
        {
            return MakeFormDefault(ref position, text, Policy.FormDebugPolicy);
        }
    }


    internal class Policy
    {
        internal static ArrayList FormArrayList = new ArrayList();
        /// <summary>
        /// Read on each call of Runtime_MakeFormDefault, so a change affects later parses only.
        /// </summary>
        internal static bool FormDebugPolicy = false;
        internal static bool FormInfoPolicy = false;

        internal static ArrayList ProgramArrayList = new ArrayList();
        internal static bool ProgramDebugPolicy = false;
        internal static bool ProgramInfoPolicy = false;

        public Policy()
        {
        }
    }


    internal class FormSequence
    {
        internal static void Debug(int position, string text, bool debug)
        {
            if (debug)
            {
                string debugString = String.Join("\n",
                    $"Form :: FormSequence {{",
                    $".debug",
                    $"\t~01 position: {position}",
                    $"\t~02 text: {text}",
                    $"\t~03 debug: {debug}",
                    $"}}"
                );

                Console.Out.WriteLine(debugString);
            }
        }

        internal Form Result { get; set; } = null;

        /// <summary>
        /// Returns early with Result left null when a marker is missing after its predecessor;
        /// position changes only on success.
        /// </summary>
        internal FormSequence(ref int position, string text, bool debug)
        {
            Debug(position, text, debug);

            int dotPosition = text.IndexOf(".", position);
            if (dotPosition == -1)
                return;

            // Searching from the dot itself is enough, because the character there is a dot and
            // cannot match a comma, so commaPosition always comes after it.
            int commaPosition = text.IndexOf(",", dotPosition);
            if (commaPosition == -1)
                return;

            int fiveDotPosition = text.IndexOf(".....", commaPosition);
            if (fiveDotPosition == -1)
                return;

            // The header runs from the dot up to, but not including, the comma, so it starts with
            // a dot and is at least one character long.
            int headerLength = commaPosition - dotPosition;
            string header = text.Substring(dotPosition, headerLength);

            // An empty separator array makes Split use whitespace as the delimiter, and
            // RemoveEmptyEntries drops the gaps left by repeated spaces.
            string[] array = header.Split
            (
                separator: new string[] { },
                options: StringSplitOptions.RemoveEmptyEntries
            );

            string[] arrayTrim = new string[array.Length];
            for (int i = 0; i != arrayTrim.Length; ++i)
            {
                arrayTrim[i] = array[i].Trim();
            }

            string headerArgumentOneFirst;
            string headerArgumentTwoSecond;
            string headerArgumentThreeThird;

            headerArgumentOneFirst = String.Empty;
            headerArgumentTwoSecond = String.Empty;
            headerArgumentThreeThird = String.Empty;

            if (!(arrayTrim.Length < 1))
            {
                headerArgumentOneFirst = arrayTrim[0];
            }

            if (!(arrayTrim.Length < 2))
            {
                headerArgumentTwoSecond = arrayTrim[1];
            }

            if (!(arrayTrim.Length < 3))
            {
                headerArgumentThreeThird = arrayTrim[2];
            }

            if (!headerArgumentOneFirst.StartsWith("."))
            {
                return;
            }

            // Example: in "ab .x y z, hello ....." the dot is at 3, the comma at 9 and the five
            // dots at 17. The header ".x y z" gives ".x", "y" and "z". The body is 7 characters
            // from index 10, " hello ", trimmed to "hello".
            int bodyContentPositionStart = commaPosition + 1;
            int bodyContentPositionLength = fiveDotPosition - bodyContentPositionStart;

            string bodyContentSubstring;
            bodyContentSubstring = text.Substring(bodyContentPositionStart, bodyContentPositionLength);
            bodyContentSubstring = bodyContentSubstring.Trim();

            bool isOrdered = true;

            isOrdered = isOrdered && !(dotPosition == -1);
            isOrdered = isOrdered && !(commaPosition == -1);
            isOrdered = isOrdered && !(fiveDotPosition == -1);

            isOrdered = isOrdered && dotPosition < commaPosition;
            isOrdered = isOrdered && commaPosition < fiveDotPosition;
            isOrdered = isOrdered && dotPosition < fiveDotPosition;

            if (isOrdered)
            {
                Result = new Form(
                    dotPosition,
                    commaPosition,
                    fiveDotPosition,
                    headerArgumentOneFirst,
                    headerArgumentTwoSecond,
                    headerArgumentThreeThird,
                    bodyContentSubstring,
                    debug
                );
            }

            if (isOrdered)
            {
                // Leaves position on the last of the five dots, 21 in the example above. The
                // caller's loop increment then steps past the section, and because that dot lies
                // inside the text, the next index is at most the text length.
                position = (fiveDotPosition - 1) + 5;
            }
        }

        ~FormSequence()
        {
        }
    }
}
