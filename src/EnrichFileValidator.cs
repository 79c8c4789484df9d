namespace EnrichFileValidator
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;

    /// <summary>The delimited file row key.</summary>
    public struct RowKey
    {
        /// <summary>Gets the column values.</summary>
        public Hashtable ColumnValues { get; private set; }

        /// <summary>Adds column/value.</summary>
        /// <param name="colDef">The col def.</param>
        /// <param name="value">The row column value.</param>
        public void AddValue(FileColumnDefinition colDef, object value)
        {
            // RowKey is a struct, so a default instance has no table yet; the table is created on
            // the first added value.
            if (ColumnValues == null)
            {
                ColumnValues = new Hashtable();
            }

            // The table is keyed by column definition, so adding the same column twice to one key
            // throws an ArgumentException.
            ColumnValues.Add(colDef, value);
        }

        /// <summary>Gets the column list.</summary>
        public string ColumnList
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                foreach (FileColumnDefinition col in ColumnValues.Keys)
                {
                    sb.Append(col.Name + ",");
                }

                // Names are joined with commas and the trailing comma is trimmed; for example,
                // columns Id and Code give "Id,Code".
                return sb.ToString().TrimEnd(new char[] { ',' });
            }
        }

        /// <summary>Gets the row values.</summary>
        public string ValueList
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                // Every value is cast to string, so only string values can be listed here.
                foreach (string value in ColumnValues.Values)
                {
                    sb.Append(value + ",");
                }

                return sb.ToString().TrimEnd(new char[] { ',' });
            }
        }

        /// <summary>Returns a hash code for this instance.</summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode()
        {
            // The hash is built by joining each value's hash code as decimal text and hashing that
            // text, so it depends on the order the Hashtable enumerates its values. Each value's
            // string form is hashed ignoring case, as Equals compares it.
            var hashString = new System.Text.StringBuilder(ColumnValues.Count);
            foreach (object val in this.ColumnValues.Values)
            {
                hashString.Append(StringComparer.OrdinalIgnoreCase.GetHashCode(val.ToString()).ToString());
            }

            return hashString.ToString().GetHashCode();
        }

        /// <summary>Determines whether the specified Object.</summary>
        /// <returns>true if the specified Object  is equal to the current Object; otherwise, false.</returns>
        /// <param name="obj">The Object to compare with the current Object. </param>
        public override bool Equals(object obj)
        {
            if (!(obj is RowKey))
            {
                return false;
            }
            else
            {
                var other = (RowKey)obj;
                foreach (object key in other.ColumnValues.Keys)
                {
                    // Values are compared by their string form, ignoring case, for every column
                    // key held by the other instance.
                    if (!this.ColumnValues[key].ToString().Equals(other.ColumnValues[key].ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }

    /// <summary>The file column definition.</summary>
    public class FileColumnDefinition
    {
        /// <summary>Gets or sets the file.</summary>
        public FileDefinition File { get; set; }

        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the data type.</summary>
        public string DataType { get; set; }

        /// <summary>Gets or sets the data length.</summary>
        public int DataLength { get; set; }

        /// <summary>Gets or sets a value indicating whether required.</summary>
        public bool IsRequired { get; set; }

        /// <summary>Gets or sets the column index.</summary>
        public int ColumnIndex { get; set; }

        /// <summary>Gets or sets a value indicating whether this column is a primary key. A primary key or composite primary key is unique and has no null values.</summary>
        public bool IsPrimaryKey { get; set; }
    }

    /// <summary>The file definition.</summary>
    public class FileDefinition
    {
        /// <summary>Gets or sets the fileName.</summary>
        public string FileName { get; set; }

        /// <summary>Gets or sets a value indicating whether required.</summary>
        public bool IsRequired { get; set; }

        /// <summary>Gets or sets the list of expected columns.</summary>
        public List<FileColumnDefinition> Columns { get; set; }
    }

    /// <summary>Log writer.</summary>
    public class LogWriter
    {
        private string fileName;

        /// <summary>
        /// Entries are held in memory and reach the disk only when Save is called.
        /// </summary>
        private List<string> log = new List<string>();

        /// <summary>Gets the number of file errors written.</summary>
        public int ErrorCount { get; private set; }

        /// <summary>Initializes a new instance of the <see cref="LogWriter"/> class.</summary>
        /// <param name="fileName">The fileName.</param>
        public LogWriter(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>Writes a single file error.</summary>
        /// <param name="message">The error message.</param>
        /// <param name="fileDef">The file definition.</param>
        /// <param name="lineNumber">The line number.</param>
        public void Write(string message, FileDefinition fileDef, int lineNumber)
        {
            this.ErrorCount++;

            // A line number of 0 is shown as "Header"; all other numbers are shown as given.
            this.log.Add(string.Format("[ERROR] File: {0}, Line number: {1}, Error: {2}", fileDef.FileName, lineNumber == 0 ? "Header" : lineNumber.ToString(), message));
        }

        /// <summary>Writes the formatted string.</summary>
        /// <param name="message">The message.</param>
        /// <param name="args">The arguments.</param>
        public void Write(string message, params string[] args)
        {
            // The message is a composite format string, and a blank line follows each entry.
            this.log.Add(string.Format(message, args));
            this.log.Add(string.Empty);
        }

        /// <summary>Writes the error log to file.</summary>
        public void Save()
        {
            // Opening with append set to false overwrites any existing results file.
            using (StreamWriter writer = new StreamWriter(this.fileName, false))
            {
                foreach (string line in this.log)
                {
                    writer.WriteLine(line);
                }

                writer.Flush();
            }
        }
    }

    /// <summary>The program.</summary>
    public class Program
    {
        /// <summary>Main program.</summary>
        /// <param name="args">The args.</param>
        public static void Main(string[] args)
        {
            // The default format name is "EFF"; it is replaced only when exactly one argument is
            // given.
            string formatFileName = "EFF";
            if (args.Length == 1)
            {
                formatFileName = args[0];
            }

            // The format file is resolved relative to the current directory.
            string xmlFileName = string.Format("{0}.xml", formatFileName);

            List<FileDefinition> expectedFileDefs = new List<FileDefinition>();

            char fieldQualifier = '"';
            bool fieldQualifierRequired = false;
            char fieldDelimiter = ',';

            // open a log file stream
            LogWriter log = new LogWriter(string.Format("{0}_ValidationResults_{1}.txt", formatFileName, DateTime.Now.ToString("MM-dd-yyyy HHmmss")));
            try
            {
                if (!File.Exists(xmlFileName))
                {
                    System.Text.StringBuilder availableFormats = new System.Text.StringBuilder();
                    // Lists the .xml files in the current directory without the extension, to help
                    // choose a valid argument.
                    foreach (string name in Directory.GetFiles(Environment.CurrentDirectory, "*.xml"))
                    {
                        availableFormats.Append(new FileInfo(name).Name.Replace(".xml", string.Empty) + " ");
                    }

                    throw new ApplicationException(string.Format("File format can not be found: {0};  Available format files are: {1}", xmlFileName, availableFormats.Length == 0 ? "< none >" : availableFormats.ToString()));
                }

                XmlDocument formatXml = new XmlDocument();
                formatXml.Load(xmlFileName);

                XmlNode fileFormatElement = formatXml.SelectSingleNode("FileFormat");
                if (fileFormatElement.Attributes["FieldQualifier"] != null && fileFormatElement.Attributes["FieldQualifier"].Value.Length > 0)
                {
                    // Only the first character is used; a missing or empty attribute keeps the
                    // default quote.
                    fieldQualifier = fileFormatElement.Attributes["FieldQualifier"].Value[0];
                }

                if (fileFormatElement.Attributes["FieldQualifierRequired"] != null)
                {
                    // bool.Parse accepts only "true" or "false" in any case, and throws otherwise.
                    // Errors here reach the outer catch and are printed to the console.
                    fieldQualifierRequired = bool.Parse(fileFormatElement.Attributes["FieldQualifierRequired"].Value);
                }

                if (fileFormatElement.Attributes["FieldDelimiter"] != null)
                {
                    // Only the first character of the attribute is used as the delimiter.
                    fieldDelimiter = fileFormatElement.Attributes["FieldDelimiter"].Value[0];
                }

                log.Write("[Settings] Field qualifier: " + fieldQualifier);
                log.Write("[Settings] Field qualifier required?: " + fieldQualifierRequired);
                log.Write("[Settings] Field delimiter: " + fieldDelimiter);
                XmlNodeList fileNodes = fileFormatElement.SelectSingleNode("Files").SelectNodes("File");
                try
                {
                    if (fileNodes == null || fileNodes.Count == 0)
                    {
                        throw new ApplicationException("No file nodes found in format file");
                    }

                    foreach (XmlNode node in fileNodes)
                    {
                        // Include must be exactly "true", which is case-sensitive. A missing
                        // Include attribute throws and is wrapped by the catch below.
                        if (node.Attributes["Include"].Value != "true")
                        {
                            log.Write("File skipped as its mark 'include' FALSE: " + (node.Attributes["Name"] == null ? "< no file name >" : node.Attributes["Name"].Value));
                            continue;
                        }

                        FileDefinition fileDef = new FileDefinition();
                        fileDef.FileName = node.Attributes["Name"].Value;
                        fileDef.IsRequired = bool.Parse(node.Attributes["Required"].Value);

                        fileDef.Columns = new List<FileColumnDefinition>();
                        var colIndex = 0;
                        foreach (XmlNode colNode in node.SelectSingleNode("Columns").SelectNodes("Column"))
                        {
                            fileDef.Columns.Add(
                                new FileColumnDefinition
                                {
                                    File = fileDef,
                                    Name = colNode.Attributes["Name"].Value,
                                    IsRequired = bool.Parse(colNode.Attributes["Required"].Value),
                                    DataType = colNode.Attributes["DataType"].Value,
                                    DataLength = int.Parse(colNode.Attributes["DataLength"].Value),
                                    IsPrimaryKey = colNode.Attributes["IsPrimaryKey"] != null && bool.Parse(colNode.Attributes["IsPrimaryKey"].Value),
                                    ColumnIndex = colIndex++
                                });
                        }

                        // add file to worklist
                        expectedFileDefs.Add(fileDef);
                    }
                }
                catch (Exception xe)
                {
                    // Any missing attribute or unparsable value in the file definitions ends the
                    // run through this wrapped exception.
                    throw new ApplicationException("[Error] Failed while reading the file format definition, report this issue to the Enrich support team", xe);
                }

                // iterate the expected file definitions
                foreach (FileDefinition fileDef in expectedFileDefs)
                {
                    // init/reset column index data
                    Dictionary<int, FileColumnDefinition> colIndexes = new Dictionary<int, FileColumnDefinition>();

                    // if file exists load it
                    if (!File.Exists(fileDef.FileName))
                    {
                        if (fileDef.IsRequired)
                        {
                            // A missing file is only logged whether or not it is required. Neither
                            // case marks the run as failed.
                            log.Write("Required file: {0}. Was skipped because it was not present", fileDef.FileName);
                        }
                        else
                        {
                            log.Write("File not found: {0}. But is not required.", fileDef.FileName);
                        }

                        continue;   // to next file
                    }

                    bool foundDataProblems = false;
                    int errorCount = log.ErrorCount;
                    using (StreamReader csvFile = new StreamReader(fileDef.FileName))
                    {
                        // The header is line 1, and each row that GetRows returns adds one.
                        // GetRows drops blank lines, so these numbers count non-blank rows rather
                        // than physical lines.
                        int lineNumber = 1, primaryKeyColCount = 0;

                        // read and parse the header column
                        // An empty file has no header line, and is reported as a header without delimiter.
                        var headerLine = csvFile.ReadLine() ?? string.Empty;
                        headerLine = headerLine.Trim();

                        // validate the header row
                        if (!headerLine.Contains(fieldDelimiter))
                        {
                            // clean header ( no columns detected )
                            log.Write("Field delimiter missing in header row.  This file is expecting the " + fieldDelimiter + " character to separate individual columns", fileDef, lineNumber);
                            foundDataProblems = true;   // this spares us from watching for more delimeter problem with the following lines (to avoid spewing un-needed errors)
                            log.Write("{0} validation finished wth errors", fileDef.FileName);
                            continue;
                        }

                        // Only the first character of the header is checked for the qualifier.
                        if (fieldQualifierRequired && headerLine[0] != fieldQualifier)
                        {
                            // expecting header fields to be qualified and they wasn't
                            log.Write(string.Format("All fields (including empty, numeric, yes/no, etc)  require being surrounded by the character: {0}", fieldQualifier), fileDef, lineNumber);
                            foundDataProblems = true;   // this spares us from watching for more delimeter problem with the following lines (to avoid spewing un-needed errors)
                            log.Write("{0} validation finished wth errors", fileDef.FileName);
                            continue;
                        }

                        int colNumber = 0;

                        foreach (string column in headerLine.Split(fieldDelimiter))
                        {
                            // Every leading and trailing qualifier character is stripped from the
                            // header name. Inner qualifiers are kept.
                            var col = CleanColumn(column, fieldQualifier);

                            // Header names match definitions ignoring case, and the first matching
                            // definition is used.
                            FileColumnDefinition colDef = fileDef.Columns.FirstOrDefault(def => def.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
                            if (colDef == null)
                            {
                                // Unknown columns whose names start with "x_" are skipped without
                                // logging and without marking the file as failed.
                                if (!col.StartsWith("x_"))
                                {   // ignore x_ columns ("x_" is a note that we ignore this column)
                                    if (string.IsNullOrEmpty(col.Trim()))
                                    {
                                        // Format argument {1} is the delimiter; argument {0} is
                                        // not used by this message.
                                        log.Write(string.Format("Empty column in file header.  There may be an extra \"{1}\" at the end of the header row.  If so, also verify non-header rows don't have an extra column as well.  These" +
                                            " extra columns may be added if opened in a spreadsheet editor (i.e. Excel)", col, fieldDelimiter), fileDef, lineNumber);
                                    }
                                    else
                                    {
                                        log.Write(string.Format("Unknown column is found in file header: {0}", col), fileDef, lineNumber);
                                    }

                                    foundDataProblems = true;
                                }
                            }
                            else
                            {
                                // found a matching column definition
                                if (colDef.IsPrimaryKey)
                                {
                                    // Counts the key columns actually present in the header. Key
                                    // columns defined in the format but missing from the file are
                                    // not counted.
                                    primaryKeyColCount++;
                                }

                                // Only header positions that match a definition are mapped, so
                                // values under unknown or x_ columns are never validated.
                                colIndexes.Add(colNumber, colDef);
                            }

                            colNumber++;
                        }

                        // A required column missing from the header has no values to check, so it is an error.
                        foreach (FileColumnDefinition missingCol in fileDef.Columns.Where(def => def.IsRequired && !colIndexes.ContainsValue(def)))
                        {
                            log.Write(string.Format("Required column is missing in file header. Column: {0}", missingCol.Name), fileDef, lineNumber);
                        }

                        #region process and validate each row

                        // init primary key data
                        Hashtable primaryKeys = new Hashtable(50000);

                        // iterate each row and compare with the format columns
                        foreach (IList<string> parsedData in GetRows(csvFile, fieldDelimiter))
                        {
                            lineNumber++;   // increment csv file line count
                            // Holds the zero-based field position in the row, which matches the
                            // keys of colIndexes.
                            short col = 0; // track field columns (from csv parsed data)
                            RowKey rowKey = new RowKey();
                            int primaryKeyCount = 0;
                            foreach (string val in parsedData)
                            {
                                if (colIndexes.ContainsKey(col))
                                {
                                    FileColumnDefinition colDef = colIndexes[col];
                                    if (colDef.IsPrimaryKey)
                                    {
                                        rowKey.AddValue(colDef, val);
                                        // The key is checked only once as many key values have
                                        // been collected as there are key columns in the header. A
                                        // row with fewer fields than that is never checked for
                                        // duplicates.
                                        if (++primaryKeyCount == primaryKeyColCount)
                                        {
                                            // validate primary key, all value columns defined
                                            if (!primaryKeys.ContainsKey(rowKey))
                                            {
                                                // Only presence matters, so the stored value is
                                                // null.
                                                primaryKeys.Add(rowKey, null);
                                            }
                                            else
                                            {
                                                log.Write(string.Format("Duplicate primary key (Column: {0}) value: {1}", rowKey.ColumnList, rowKey.ValueList), fileDef, lineNumber);
                                                foundDataProblems = true;
                                            }
                                        }
                                    }

                                    // Both overloads end in the same checks; the qualifier
                                    // overload does not use the qualifier for anything else.
                                    if (fieldQualifierRequired)
                                    {
                                        ValidateColumnData(val, colDef, lineNumber, fieldQualifier, log);
                                    }
                                    else
                                    {
                                        ValidateColumnData(val, colDef, lineNumber, log);
                                    }
                                }

                                col++;
                            }
                        }

                        #endregion process and validate each row
                    }

                    // Any error written for this file, value errors included, means it failed.
                    if (!foundDataProblems && log.ErrorCount == errorCount)
                    {
                        log.Write("{0} validated successfully", fileDef.FileName);
                    }
                    else
                    {
                        log.Write("{0} validation finished wth errors", fileDef.FileName);
                    }
                }

                // end: per file validation
            }
            catch (Exception e)
            {
                // Any failure stops validation of the remaining files. Entries already logged are
                // still saved below.
                Console.WriteLine(e);
            }
            finally
            {
                // write results
                try
                {
                    // Runs even after a failure, so partial results are written.
                    log.Save();
                }
                catch (Exception e)
                {
                    Console.Write("Error writing results file: " + e);
                }

                // wait for ENTER before shutting down the console
                Console.Write("Press any key to continue...");
                // Keeps the console window open until a key is pressed.
                Console.ReadKey();
            }
        }

        /// <summary>Gets the data rows of the delimited text file associated with the supplied TextReader.</summary>
        /// <param name="csv">The associated text file reader.</param>
        /// <param name="delimiter">The field delimiter.</param>
        /// <returns>A list of found rows, each of which is a list of delimited fields.</returns>
        private static IEnumerable<IList<string>> GetRows(TextReader csv, char delimiter)
        {
            IList<string> rowColumns;
            char nextChar;

            // Read gives -1 at the end of the input, which the cast makes '\uffff'; the loops run
            // until nextChar holds it, so the last character is handled like any other.
            // The comma branch and the general branch parse in the same way. The comma branch only
            // writes the delimiter as a literal in a switch.
            if (delimiter == ',')
            {
                nextChar = (char)csv.Read();
                while (nextChar != '\uffff')
                {
                    rowColumns = new List<string>();
                    var val = new System.Text.StringBuilder();
                    while (nextChar != '\uffff')
                    {
                        switch (nextChar)
                        {
                            // A delimiter at the start of a field means that field is empty. For
                            // example, "a,,b" gives "a", "", "b".
                            case ',':
                                rowColumns.Add(string.Empty);
                                nextChar = (char)csv.Read();
                                continue;
                            // Both double and single quotes open a quoted field, whatever
                            // qualifier the format file sets.
                            case '"':
                            case '\'':
                                char qualifier = nextChar;
                                nextChar = (char)csv.Read();  // starting quote shouldn't be counted
                                bool quoting = true;
                                while (quoting && nextChar != '\uffff')
                                {
                                    if (nextChar == qualifier)
                                    {
                                        nextChar = (char)csv.Read();
                                        // A doubled qualifier inside quotes stands for one literal
                                        // qualifier. For example, "x""y" gives x"y.
                                        if (nextChar != qualifier)
                                        {
                                            quoting = false;
                                        }
                                        else
                                        {
                                            // carry on
                                        }
                                    }

                                    if (quoting)
                                    {
                                        val.Append(nextChar);
                                        nextChar = (char)csv.Read();
                                    }
                                }

                                rowColumns.Add(val.ToString());
                                val = new System.Text.StringBuilder();

                                // skip delimiter, unless it ends the line: it is then read again as an empty last field
                                if (nextChar == ',' && !AtLineEnd(csv))
                                {
                                    nextChar = (char)csv.Read();
                                }

                                continue;
                            // A line break with no fields collected yields nothing, so blank lines
                            // and the second character of a CRLF pair produce no row.
                            case '\n':
                            case '\r':

                                // blank line
                                if (rowColumns.Count > 0)
                                {
                                    // if empty line then throw it out and read the next line...
                                    yield return rowColumns;
                                }

                                rowColumns = new List<string>();

                                // skip passed new lines and blank fields
                                nextChar = (char)csv.Read();
                                continue;

                            default:
                                while (nextChar != ',' && nextChar != '\r' && nextChar != '\n' && nextChar != '\uffff')
                                {
                                    val.Append(nextChar);
                                    nextChar = (char)csv.Read();
                                }

                                rowColumns.Add(val.ToString());
                                val = new System.Text.StringBuilder();

                                // skip delimiter, unless it ends the line: it is then read again as an empty last field
                                if (nextChar == ',' && !AtLineEnd(csv))
                                {
                                    nextChar = (char)csv.Read();
                                }

                                break;
                        }
                    }

                    if (rowColumns.Count > 0)
                    {
                        yield return rowColumns;
                    }
                }
            }
            else
            {
                nextChar = (char)csv.Read();
                while (nextChar != '\uffff')
                {
                    rowColumns = new List<string>();
                    var val = new System.Text.StringBuilder();
                    while (nextChar != '\uffff')
                    {
                        // Same handling as the comma branch, using the configured delimiter.
                        if (nextChar == delimiter)
                        {
                            rowColumns.Add(string.Empty);
                            nextChar = (char)csv.Read();
                        }
                        else if (nextChar == '"' || nextChar == '\'')
                        {
                            char qualifier = nextChar;
                            nextChar = (char)csv.Read();  // starting quote shouldn't be counted
                            bool quoting = true;
                            while (quoting && nextChar != '\uffff')
                            {
                                if (nextChar == qualifier)
                                {
                                    nextChar = (char)csv.Read();
                                    if (nextChar != qualifier)
                                    {
                                        quoting = false;
                                    }
                                    else
                                    {
                                        // carry on
                                    }
                                }

                                if (quoting)
                                {
                                    val.Append(nextChar);
                                    nextChar = (char)csv.Read();
                                }
                            }

                            rowColumns.Add(val.ToString());
                            val = new System.Text.StringBuilder();

                            // skip delimiter, unless it ends the line: it is then read again as an empty last field
                            if (nextChar == delimiter && !AtLineEnd(csv))
                            {
                                nextChar = (char)csv.Read();
                            }
                        }
                        else if (nextChar == '\n' || nextChar == '\r')
                        {
                            // blank line
                            if (rowColumns.Count > 0)
                            {
                                // if empty line then throw it out and read the next line...
                                yield return rowColumns;
                            }

                            rowColumns = new List<string>(); // reset

                            // skip passed new lines and blank fields
                            nextChar = (char)csv.Read();
                        }
                        else
                        {
                            // is character data, parse until delimiter is found
                            while (nextChar != delimiter && nextChar != '\r' && nextChar != '\n' && nextChar != '\uffff')
                            {
                                val.Append(nextChar);
                                nextChar = (char)csv.Read();
                            }

                            rowColumns.Add(val.ToString());
                            val = new System.Text.StringBuilder();

                            // skip delimiter, unless it ends the line: it is then read again as an empty last field
                            if (nextChar == delimiter && !AtLineEnd(csv))
                            {
                                nextChar = (char)csv.Read();
                            }
                        }
                    }

                    if (rowColumns.Count > 0)
                    {
                        yield return rowColumns;
                    }
                }
            }
        }

        /// <summary>Tells whether the next character of the reader ends the line or the input.</summary>
        /// <param name="csv">The associated text file reader.</param>
        /// <returns>true if the next character is a line break or there is none; otherwise, false.</returns>
        private static bool AtLineEnd(TextReader csv)
        {
            int next = csv.Peek();
            return next == '\r' || next == '\n' || next == -1;
        }

        private static void ValidateColumnData(string input, FileColumnDefinition colDef, int lineNumber, LogWriter log)
        {
            if (colDef == null)
            {   // ignore values in cells with no matching headers
                return;
            }

            // An empty required value is logged and then still goes on to the type checks below.
            // An empty optional value skips all checks.
            if (string.IsNullOrEmpty(input))
            {
                if (colDef.IsRequired)
                {   // then it failed
                    log.Write(string.Format("Required column is empty. Column: {0}", colDef.Name), colDef.File, lineNumber);
                }
                else
                {   // doesn't matter, back to main program loop
                    return;
                }
            }

            // Matching is case-insensitive. Data types not listed here get no content check.
            switch (colDef.DataType.ToLower())
            {
                case "varchar":
                    VerifyLength(input, colDef, lineNumber, log);
                    break;
                case "datetime":
                    VerifyDateTime(input, colDef, lineNumber, log);
                    break;
                case "bit":
                    VerifyBit(input, colDef, lineNumber, log);
                    break;
                case "real":
                case "numeric":
                case "decimal":
                case "float":
                    VerifyNumeric(input, colDef, lineNumber, log);
                    break;
                default:
                    break;  // in other cases don't bother...
            }
        }

        private static void VerifyLength(string input, FileColumnDefinition colDef, int lineNumber, LogWriter log)
        {
            // A DataLength of zero or less turns off the length check.
            if (colDef.DataLength > 0)
            {
                if (input.Length > colDef.DataLength)
                {
                    log.Write(string.Format("Length of field content is greater than max length allowed. Column: {0}, Max-Length: {1}, Content-Length: {2}, Content: {3}", colDef.Name, colDef.DataLength, input.Length, input), colDef.File, lineNumber);
                }
            }
        }

        private static void VerifyDateTime(string input, FileColumnDefinition colDef, int lineNumber, LogWriter log)
        {
            DateTime d;
            // Parsing uses the current culture, so accepted date formats depend on the machine's
            // settings.
            if (!DateTime.TryParse(input, out d))
            {
                log.Write(string.Format("Field content is not proper DateTime format. Column: {0}, Content: {1}", colDef.Name, input), colDef.File, lineNumber);
            }
        }

        private static void VerifyBit(string input, FileColumnDefinition colDef, int lineNumber, LogWriter log)
        {
            // Only the exact strings "0" and "1" are accepted; "true", "yes" and " 1" all fail.
            if (input == "0" || input == "1")
            {
                return;
            }

            log.Write(string.Format("Field content is not in proper YesNo/Bit/Boolean format (1 or 0). Column: {0}, Content: {1}", colDef.Name, input), colDef.File, lineNumber);
        }

        private static void VerifyNumeric(string input, FileColumnDefinition colDef, int lineNumber, LogWriter log)
        {
            float val;
            // Every numeric type listed is checked as a float in the current culture; precision
            // and scale are not checked.
            if (!float.TryParse(input, out val))
            {
                log.Write(string.Format("Field content is not in proper numeric format. Column: {0}, Content: {1}", colDef.Name, input), colDef.File, lineNumber);
            }
        }

        /// <summary>
        /// The qualifier is accepted but not used; validation is the same as in the other overload.
        /// </summary>
        private static void ValidateColumnData(string input, FileColumnDefinition colDef, int lineNumber, char fieldQualifier, LogWriter log)
        {
            if (colDef == null)
            {   // ignore values in cells with no matching headers
                return;
            }

            ValidateColumnData(input, colDef, lineNumber, log);
        }

        private static string CleanColumn(string input, char quoteChar)
        {
            // Removes any number of qualifier characters from both ends.
            return input.TrimEnd(quoteChar).TrimStart(quoteChar);
        }
    }
}
