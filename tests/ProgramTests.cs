/*
 * End-to-end tests that run the built validator as a child process with dotnet, each time in a
 * fresh temporary folder holding a generated format XML and data files. A test builds the format
 * text with Format, FileNode and Col, writes it with NewFolder, runs it through RunProgram and
 * reads the single results file with Results; Validate chains these steps for the default EFF
 * format. Assertions check the console output and the results text, and ErrorCount counts its
 * "[ERROR]" lines.
 */
namespace EnrichFileValidator.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Xunit;

    /// <summary>Runs the built program as its own process, in a new folder, as a user would.</summary>
    public class ProgramTests
    {
        /// <summary>Writes the files into a new folder.</summary>
        /// <param name="files">File name and text pairs.</param>
        /// <returns>The folder.</returns>
        private static string NewFolder(params string[] files)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets a distinct,
            // empty folder.
            string folder = Path.Combine(Path.GetTempPath(), "eff-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Arguments are read as name, text pairs; an odd count makes files[i + 1] throw
            // IndexOutOfRangeException on the last name.
            for (int i = 0; i < files.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
            }

            return folder;
        }

        /// <summary>Runs the program in the folder with its standard input redirected, so that ReadKey throws instead of waiting.</summary>
        /// <param name="folder">The current folder.</param>
        /// <param name="args">The arguments.</param>
        /// <returns>What the program wrote to the console.</returns>
        private static string RunProgram(string folder, params string[] args)
        {
            // Standard input is redirected so that Console.ReadKey throws instead of blocking the
            // run, and the working directory is the new folder, where the program finds its format
            // and data files.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // The program's dll is taken from the test output folder, AppContext.BaseDirectory.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EnrichFileValidator.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            using (Process process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read to its
                // end, so a full pipe on either stream cannot stall the child and hang the test.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // The wait is capped at 60000 ms so that a hung run fails instead of blocking the
                // suite.
                Assert.True(process.WaitForExit(60000), "the program did not end");
                // Each run is expected to end with the exception that ReadKey throws on redirected
                // input, so a run that ends any other way fails here.
                Assert.Contains("InvalidOperationException", error.Result);
                return output;
            }
        }

        /// <summary>Reads the one results file of the format.</summary>
        /// <param name="folder">The folder.</param>
        /// <param name="formatName">The format name.</param>
        /// <returns>The results text.</returns>
        private static string Results(string folder, string formatName)
        {
            // Single throws unless exactly one file matches, which the fresh folder of each run
            // makes possible.
            string file = Directory.GetFiles(folder, formatName + "_ValidationResults_*.txt").Single();
            // The expected suffix is two digits, two digits and four digits joined by hyphens,
            // then a space, five or six digits and ".txt".
            Assert.Matches(@"_ValidationResults_\d\d-\d\d-\d{4} \d{5,6}\.txt$", file);
            return File.ReadAllText(file);
        }

        /// <summary>Writes EFF.xml and the data files, runs the program with no argument and reads its results.</summary>
        /// <param name="format">The format file text.</param>
        /// <param name="files">Data file name and text pairs.</param>
        /// <returns>The results text.</returns>
        private static string Validate(string format, params string[] files)
        {
            // EFF.xml goes first, followed by the data pairs; running with no argument makes the
            // program look for the EFF format.
            string folder = NewFolder(new[] { "EFF.xml", format }.Concat(files).ToArray());
            RunProgram(folder);
            return Results(folder, "EFF");
        }

        /// <summary>Builds a format file.</summary>
        /// <param name="files">The File elements.</param>
        /// <param name="settings">The FileFormat attributes.</param>
        /// <returns>The format file text.</returns>
        private static string Format(string files, string settings = "")
        {
            // Settings are inserted as raw attribute text; the empty default yields "<FileFormat
            // >", which is still valid XML.
            return "<FileFormat " + settings + "><Files>" + files + "</Files></FileFormat>";
        }

        /// <summary>Builds a File element.</summary>
        /// <returns>The File element.</returns>
        private static string FileNode(string name, string columns, string include = "true", string required = "true")
        {
            // Include and Required are strings so that tests can write "false"; both default to
            // "true".
            return string.Format("<File Name=\"{0}\" Include=\"{1}\" Required=\"{2}\"><Columns>{3}</Columns></File>", name, include, required, columns);
        }

        /// <summary>Builds a Column element.</summary>
        /// <returns>The Column element.</returns>
        private static string Col(string name, string dataType = "varchar", int dataLength = 0, bool required = false, bool key = false)
        {
            // Boolean values format as "True" or "False"; for example, Col("Id", key: true) gives
            // Name="Id" Required="False" DataType="varchar" DataLength="0" IsPrimaryKey="True".
            return string.Format("<Column Name=\"{0}\" Required=\"{1}\" DataType=\"{2}\" DataLength=\"{3}\" IsPrimaryKey=\"{4}\" />", name, required, dataType, dataLength, key);
        }

        /// <summary>Counts the error lines of the results.</summary>
        private static int ErrorCount(string results)
        {
            // Multiline lets ^ match at every line start, and the match is case-sensitive, so only
            // lines that begin with "[ERROR]" are counted.
            return Regex.Matches(results, @"^\[ERROR\]", RegexOptions.Multiline).Count;
        }

        [Fact]
        public void NoArgumentReadsEffXmlAndEndsEachFileWithItsResult()
        {
            // Id is the only key column, so Bad.csv fails on its repeated Id 1 while Good.csv
            // passes.
            string columns = Col("Id", key: true) + Col("Name");
            string results = Validate(
                Format(FileNode("Good.csv", columns) + FileNode("Bad.csv", columns)),
                "Good.csv", "Id,Name\n1,Ann\n2,Bob\n",
                "Bad.csv", "Id,Name\n1,Ann\n1,Bob\n");

            // The default qualifier is expected to print as a lone double quote at the end of its
            // line; carriage returns are stripped so the check holds with either line ending.
            Assert.Contains("[Settings] Field qualifier: \"\n", results.Replace("\r", string.Empty));
            Assert.Contains("[Settings] Field qualifier required?: False", results);
            Assert.Contains("[Settings] Field delimiter: ,", results);
            Assert.Contains("Good.csv validated successfully", results);
            Assert.Contains("Bad.csv validation finished wth errors", results);
        }

        [Fact]
        public void OneArgumentNamesTheFormat()
        {
            // The format file is named Other.xml and uses ";" as the delimiter; the header's x_a
            // column is not defined, yet the file is expected to pass.
            string folder = NewFolder("Other.xml", Format(FileNode("Data.csv", Col("Id")), "FieldDelimiter=\";\""), "Data.csv", "Id;x_a\n1;2\n");
            RunProgram(folder, "Other");
            string results = Results(folder, "Other");

            Assert.Contains("[Settings] Field delimiter: ;", results);
            Assert.Contains("Data.csv validated successfully", results);
            // No EFF results file may appear, which shows that the argument replaced the default
            // format name.
            Assert.Empty(Directory.GetFiles(folder, "EFF_*"));
        }

        [Fact]
        public void MissingFormatListsTheFolderFormats()
        {
            // The argument is reported with ".xml" appended, available formats are listed without
            // their extension, and an empty folder shows "< none >".
            Assert.Contains("File format can not be found: EFF.xml;  Available format files are: Other ", RunProgram(NewFolder("Other.xml", "<x/>")));
            Assert.Contains("File format can not be found: Nope.xml;  Available format files are: < none >", RunProgram(NewFolder(), "Nope"));
        }

        [Fact]
        public void ReadingTheFormatSkipsExcludedFilesAndStopsOnABadColumn()
        {
            // Skipped.csv has Include "false" and no data file, so only the skip message is
            // expected for it.
            string results = Validate(Format(FileNode("Skipped.csv", Col("Id"), include: "false") + FileNode("Data.csv", Col("Id"))), "Data.csv", "Id,x_b\n1,2\n");
            Assert.Contains("File skipped as its mark 'include' FALSE: Skipped.csv", results);
            Assert.Contains("Data.csv validated successfully", results);

            // This Column lacks the DataType and IsPrimaryKey attributes that Col always writes;
            // reading the format is expected to fail, so the results never reach Data.csv.
            string folder = NewFolder("EFF.xml", Format(FileNode("Data.csv", "<Column Name=\"Id\" Required=\"true\" DataLength=\"1\" />")), "Data.csv", "Id,x_b\n1,2\n");
            Assert.Contains("[Error] Failed while reading the file format definition", RunProgram(folder));
            Assert.DoesNotContain("Data.csv", Results(folder, "EFF"));
        }

        [Fact]
        public void AbsentDataFilesAreReportedByWhetherTheyAreRequired()
        {
            // No data files are written, so the two messages differ only by each File's Required
            // flag.
            string results = Validate(Format(FileNode("Needed.csv", Col("Id")) + FileNode("Optional.csv", Col("Id"), required: "false")));
            Assert.Contains("Required file: Needed.csv. Was skipped because it was not present", results);
            Assert.Contains("File not found: Optional.csv. But is not required.", results);
        }

        [Fact]
        public void HeaderIsCheckedAgainstTheDefinedColumns()
        {
            // Every file below is expected to give exactly one error, five in all.
            string columns = Col("Id", "numeric") + Col("Code", dataLength: 2);
            string results = Validate(
                Format(FileNode("Empty.csv", columns) + FileNode("NoDelimiter.csv", columns) + FileNode("Unknown.csv", columns) + FileNode("Trailing.csv", columns) + FileNode("Mixed.csv", columns)),
                "Empty.csv", string.Empty,
                "NoDelimiter.csv", "Id\n1\n",
                "Unknown.csv", "Id,Code,Extra\n1,ab,c\n",
                "Trailing.csv", "Id,Code,\n1,ab,\n",
                "Mixed.csv", "ID,x_note,code\n1,anything,abc\n");

            Assert.Contains("File: Empty.csv, Line number: 1, Error: Field delimiter missing in header row.", results);
            Assert.Contains("File: NoDelimiter.csv, Line number: 1, Error: Field delimiter missing in header row.  This file is expecting the , character", results);
            Assert.Contains("File: Unknown.csv, Line number: 1, Error: Unknown column is found in file header: Extra", results);
            Assert.Contains("Unknown.csv validation finished wth errors", results);
            Assert.Contains("File: Trailing.csv, Line number: 1, Error: Empty column in file header.  There may be an extra \",\" at the end of the header row.", results);
            Assert.Contains("File: Mixed.csv, Line number: 2, Error: Length of field content is greater than max length allowed. Column: Code, Max-Length: 2, Content-Length: 3, Content: abc", results);
            Assert.Equal(5, ErrorCount(results));

            // With a required "'" qualifier, Data.csv fails on its unquoted Id header, while
            // NoCode.csv is fully quoted but lacks the required Code column.
            results = Validate(
                Format(FileNode("Data.csv", columns) + FileNode("NoCode.csv", Col("Id") + Col("Code", required: true)), "FieldQualifierRequired=\"true\" FieldQualifier=\"'\""),
                "Data.csv", "Id,'Code'\n1,ab\n",
                "NoCode.csv", "'Id','x_a'\n'1','2'\n");
            Assert.Contains("File: Data.csv, Line number: 1, Error: All fields (including empty, numeric, yes/no, etc)  require being surrounded by the character: '", results);
            Assert.Contains("File: NoCode.csv, Line number: 1, Error: Required column is missing in file header. Column: Code", results);
            Assert.Contains("NoCode.csv validation finished wth errors", results);
        }

        [Fact]
        public void ValuesAreCheckedByTheirColumnRules()
        {
            string results = Validate(
                Format(FileNode("Data.csv", Col("Id", "numeric", required: true) + Col("Name", dataLength: 3, required: true) + Col("Born", "datetime") + Col("Active", "bit"))),
                "Data.csv", "Id,Name,Born,Active\n1,Ann,2020-01-15,1\n\nx,,not a date,2\n2.5,Annabel,,0\n");

            Assert.Contains("Line number: 3, Error: Field content is not in proper numeric format. Column: Id, Content: x", results);
            Assert.Contains("Line number: 3, Error: Required column is empty. Column: Name", results);
            Assert.Contains("Line number: 3, Error: Field content is not proper DateTime format. Column: Born, Content: not a date", results);
            Assert.Contains("Line number: 3, Error: Field content is not in proper YesNo/Bit/Boolean format (1 or 0). Column: Active, Content: 2", results);
            Assert.Contains("Line number: 4, Error: Length of field content is greater than max length allowed. Column: Name, Max-Length: 3, Content-Length: 7, Content: Annabel", results);
            Assert.Equal(5, ErrorCount(results));
            Assert.Contains("Data.csv validation finished wth errors", results);
        }

        [Fact]
        public void DuplicateCompositeKeyIsReportedIgnoringCase()
        {
            string results = Validate(
                Format(FileNode("Data.csv", Col("Region", key: true) + Col("No", key: true) + Col("Name"))),
                "Data.csv", "Region,No,Name\nNE,a1,x\nSW,a1,y\nne,A1,z\nNE,b2,w\n");

            Assert.Contains("Line number: 4, Error: Duplicate primary key (Column: ", results);
            Assert.Equal(1, ErrorCount(results));
            Assert.Contains("Data.csv validation finished wth errors", results);
        }

        [Fact]
        public void OtherDelimiterKeepsQualifiedDelimitersAndDoubledQualifiers()
        {
            // With CRLF endings, 'a|b' stays one field of length 3 because its pipe is inside the
            // qualifier, and 'it''s' becomes it's, length 4, because a doubled qualifier stands
            // for one.
            string results = Validate(
                Format(FileNode("Data.txt", Col("Id", "numeric") + Col("Note", dataLength: 2)), "FieldDelimiter=\"|\" FieldQualifier=\"'\""),
                "Data.txt", "'Id'|'Note'\r\n'1'|'a|b'\r\n'2'|'it''s'\r\n");

            Assert.Contains("Line number: 2, Error: Length of field content is greater than max length allowed. Column: Note, Max-Length: 2, Content-Length: 3, Content: a|b", results);
            Assert.Contains("Line number: 3, Error: Length of field content is greater than max length allowed. Column: Note, Max-Length: 2, Content-Length: 4, Content: it's", results);
            Assert.Equal(2, ErrorCount(results));
        }

        [Fact]
        public void LastValueIsCheckedWhenEmptyOrWithoutFinalLineBreak()
        {
            // "3," ends in an empty required Active value, and the last line "2,7" has no trailing
            // line break, yet its 7 is still checked.
            string results = Validate(Format(FileNode("Data.csv", Col("Id") + Col("Active", "bit", required: true))), "Data.csv", "Id,Active\n1,1\n3,\n2,7");
            Assert.Contains("Line number: 3, Error: Required column is empty. Column: Active", results);
            Assert.Contains("Line number: 4, Error: Field content is not in proper YesNo/Bit/Boolean format (1 or 0). Column: Active, Content: 7", results);

            // '2'| leaves Note empty, and the unquoted, unterminated abcde on the last line is
            // still read as five characters against a limit of four.
            results = Validate(Format(FileNode("Data.txt", Col("No", "numeric") + Col("Note", dataLength: 4, required: true)), "FieldDelimiter=\"|\" FieldQualifier=\"'\""), "Data.txt", "'No'|'Note'\n'2'|\n'1'|abcde");
            Assert.Contains("Line number: 2, Error: Required column is empty. Column: Note", results);
            Assert.Contains("Line number: 3, Error: Length of field content is greater than max length allowed. Column: Note, Max-Length: 4, Content-Length: 5, Content: abcde", results);
        }
    }
}
