/*
 * Runs an external command-line tool on a batch of 80-column observation lines and turns its CSV
 * table into delta records, each pairing an observation time with its submission time. RunCli
 * writes the non-blank lines to a timestamped input file beside the assembly and starts the tool
 * through RunProcess with the cache, output and table paths. RunProcess polls the optional
 * progress dialog for pulses and cancellation, and the table is then read with ParseCsvLine and
 * TryParseSubmissionUtc. A second set of helpers sends a JSON array over a hand-built TLS GET
 * request, decodes the raw HTTP response and reads records from its "found" object. A last pair
 * writes records back out as CSV.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Linq;
using System.IO.Compression;

namespace MpcObsFilmStudio
{
    internal static class WamoApiRunner
    {
        /// <summary>
        /// Host and path used for the raw HTTPS request built in SendGetWithBody.
        /// </summary>
        private const string WamoHost = "data.minorplanetcenter.net";
        private const string WamoPath = "/api/wamo";
        /// <summary>
        /// The same cache path goes to the tool twice: as --cache-db and as the WAMO_CACHE_DB
        /// environment variable.
        /// </summary>
        private static readonly string WamoActiveCache = WamoDeltaCache.SharedCachePath;
        /// <summary>
        /// This is read again on every access, so a changed WAMO_CLI_EXE applies to the next run. A
        /// blank or whitespace value falls back to the fixed path.
        /// </summary>
        private static string WamoCliExe => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WAMO_CLI_EXE")) ? @"E:\codex\wamo\dist\wamo_cli.exe" : Environment.GetEnvironmentVariable("WAMO_CLI_EXE");

        /// <summary>
        /// Uses the cache and reports progress. A non-zero exit code from the tool raises an
        /// exception.
        /// </summary>
        public static List<WamoDeltaRecord> Run(List<string> obs80Lines, string sourceFileName, WamoProgressDialog progress)
        {
            return Run(obs80Lines, sourceFileName, progress, true);
        }

        public static List<WamoDeltaRecord> Run(List<string> obs80Lines, string sourceFileName, WamoProgressDialog progress, bool useCache)
        {
            return RunCli(obs80Lines, sourceFileName, progress, false, useCache);
        }

        /// <summary>
        /// Cache-only lookup with no progress dialog. A failing exit code does not throw here, so
        /// the caller gets whatever rows the table holds, possibly none.
        /// </summary>
        public static List<WamoDeltaRecord> RunCacheOnly(List<string> obs80Lines, string sourceFileName)
        {
            return RunCli(obs80Lines, sourceFileName, null, true, true);
        }

        public static List<WamoDeltaRecord> RunCacheOnly(List<string> obs80Lines, string sourceFileName, WamoProgressDialog progress)
        {
            return RunCli(obs80Lines, sourceFileName, progress, true, true);
        }

        /// <summary>
        /// Builds three files that share one name and stamp: the input, the tool's text output and
        /// its CSV table. It runs the tool and returns the parsed table rows. The input file is
        /// written before the tool path is checked, so a missing executable still leaves the input
        /// file behind.
        /// </summary>
        private static List<WamoDeltaRecord> RunCli(List<string> obs80Lines, string sourceFileName, WamoProgressDialog progress, bool cacheOnly, bool useCache)
        {
            // A null list gives an empty input. Blank lines are dropped so the tool never receives
            // empty records.
            List<string> clean = obs80Lines == null ? new List<string>() : obs80Lines.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            string root = Path.Combine(RuntimeBaseDirectory(), "wamo_runs");
            Directory.CreateDirectory(root);
            string baseName = string.IsNullOrWhiteSpace(sourceFileName) ? "observations" : Path.GetFileNameWithoutExtension(sourceFileName);
            // Each run of characters that are not letters or digits becomes one underscore, and
            // the ends are trimmed. For example "my obs (v2)" becomes "my_obs_v2_" and then
            // "my_obs_v2".
            baseName = Regex.Replace(baseName ?? "observations", "[^A-Za-z0-9]+", "_").Trim('_');
            // A name made only of punctuation trims to empty, so the default is used.
            if (baseName.Length == 0) baseName = "observations";
            // The stamp has one-second resolution. Two runs for the same name within one second
            // reuse the same three paths.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string input = Path.Combine(root, "wamo_" + baseName + "_" + stamp + "_input.obs");
            string output = Path.Combine(root, "wamo_" + baseName + "_" + stamp + "_original.txt");
            string tableOutput = Path.Combine(root, "wamo_" + baseName + "_" + stamp + "_table.csv");
            // Encoding.ASCII writes any non-ASCII character as '?'.
            File.WriteAllLines(input, clean.ToArray(), Encoding.ASCII);
            if (!File.Exists(WamoCliExe))
                throw new FileNotFoundException("WAMO-CLI wurde nicht gefunden. Erwartet: " + WamoCliExe, WamoCliExe);
            var cliArgs = new List<string>
            {
                "--cache-db", WamoActiveCache,
                "--input-file", input,
                "--output", output,
                "--table-output", tableOutput,
                "--batch-size", "1000"
            };
            // --use-cache and --no-cache are mutually exclusive, and --cache-only is added
            // independently. Both RunCacheOnly overloads pass useCache true, so cache-only runs
            // never add --no-cache.
            if (useCache) cliArgs.Add("--use-cache");
            if (cacheOnly) cliArgs.Add("--cache-only");
            if (!useCache) cliArgs.Add("--no-cache");
            RuntimeLog.Info("WAMO-CLI gestartet. Zeilen=" + clean.Count.ToString(CultureInfo.InvariantCulture) + ", CacheOnly=" + cacheOnly.ToString(CultureInfo.InvariantCulture) + ", Cache=" + WamoActiveCache + ", Input=" + input);
            Stopwatch sw = Stopwatch.StartNew();
            int exitCode = RunProcess(WamoCliExe, cliArgs, progress, cacheOnly);
            sw.Stop();
            // The table is parsed even after a failed exit, so the log line reports any partial
            // records. A missing table gives an empty list.
            List<WamoDeltaRecord> records = File.Exists(tableOutput) ? ParseWamoCliTable(tableOutput) : new List<WamoDeltaRecord>();
            RuntimeLog.Info("WAMO-CLI beendet. ExitCode=" + exitCode.ToString(CultureInfo.InvariantCulture) + ", Zeilen=" + clean.Count.ToString(CultureInfo.InvariantCulture) + ", Dauer=" + sw.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s, Table=" + tableOutput + ", Records=" + records.Count.ToString(CultureInfo.InvariantCulture));
            // Only normal runs turn a failed exit into an exception. Cache-only runs return
            // whatever was found.
            if (exitCode != 0 && !cacheOnly)
                throw new InvalidOperationException("WAMO-CLI wurde mit ExitCode " + exitCode.ToString(CultureInfo.InvariantCulture) + " beendet. Details stehen im Log und in " + output);
            return records;
        }

        /// <summary>
        /// Starts the tool with redirected stdout and stderr, waits for it while servicing the
        /// progress dialog, logs both streams and returns the exit code. Cancellation kills the
        /// process and throws OperationCanceledException.
        /// </summary>
        private static int RunProcess(string exe, List<string> args, WamoProgressDialog progress, bool cacheOnly)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exe;
            // Every argument is quoted, so paths containing spaces stay one argument.
            psi.Arguments = string.Join(" ", args.Select(QuoteArg).ToArray());
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["WAMO_CACHE_DB"] = WamoActiveCache;

            StringBuilder stdout = new StringBuilder();
            StringBuilder stderr = new StringBuilder();
            using (Process process = new Process())
            {
                process.StartInfo = psi;
                // Null Data marks the end of a stream, so only real lines are collected.
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
                if (!process.Start()) throw new InvalidOperationException("WAMO-CLI konnte nicht gestartet werden.");
                // Both streams are drained asynchronously so the child cannot stall on a full pipe
                // while this method waits.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Waiting in 250 ms slices lets the dialog pulse and notices cancellation within
                // about a quarter second.
                while (!process.WaitForExit(250))
                {
                    if (progress != null) progress.Pulse();
                    if (progress != null && progress.CancelRequested)
                    {
                        // A failing Kill, for example because the process already exited, is
                        // ignored so that cancellation still ends in the exception below.
                        try { process.Kill(); } catch { }
                        throw new OperationCanceledException("WAMO wurde vom Anwender abgebrochen.");
                    }
                }
                // The untimed WaitForExit lets the asynchronous output handlers finish before the
                // builders are read.
                process.WaitForExit();
                string output = stdout.ToString();
                string error = stderr.ToString();
                // Log entries are capped at 4000 characters per stream. The error entry below
                // carries the full text.
                if (!string.IsNullOrWhiteSpace(output)) RuntimeLog.Info("WAMO-CLI stdout: " + Truncate(output, 4000));
                if (!string.IsNullOrWhiteSpace(error)) RuntimeLog.Info("WAMO-CLI stderr: " + Truncate(error, 4000));
                if (process.ExitCode != 0 && !cacheOnly)
                {
                    string msg = "WAMO-CLI Fehler. Args=" + psi.Arguments + "\r\nSTDOUT:\r\n" + output + "\r\nSTDERR:\r\n" + error;
                    RuntimeLog.Error(msg, new InvalidOperationException("WAMO-CLI ExitCode " + process.ExitCode.ToString(CultureInfo.InvariantCulture)));
                }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and prefixes each inner quote with a backslash, so a"b
        /// becomes "a\"b". Null becomes "".
        /// </summary>
        internal static string QuoteArg(string value)
        {
            value = value ?? "";
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Columns are located by header name, ignoring case. submission_utc and obs80_raw are
        /// required, otherwise the result is empty; source, identified_as and station are optional.
        /// Each line is split separately, so a quoted field cannot span lines.
        /// </summary>
        private static List<WamoDeltaRecord> ParseWamoCliTable(string path)
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            List<WamoDeltaRecord> records = new List<WamoDeltaRecord>();
            if (lines.Length == 0) return records;
            List<string> header = ParseCsvLine(lines[0]);
            int iSubmission = FindColumn(header, "submission_utc");
            int iSource = FindColumn(header, "source");
            int iId = FindColumn(header, "identified_as");
            int iStation = FindColumn(header, "station");
            int iRaw = FindColumn(header, "obs80_raw");
            if (iSubmission < 0 || iRaw < 0) return records;
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                List<string> cols = ParseCsvLine(lines[i]);
                string source = Column(cols, iSource);
                // A row whose source is blank or "found" (any case) is kept. Any other source
                // value skips the row.
                if (!string.IsNullOrWhiteSpace(source) && !source.Equals("found", StringComparison.OrdinalIgnoreCase)) continue;
                string raw = Column(cols, iRaw);
                DateTime submission;
                // Rows with no raw line or no recognisable submission time are dropped.
                if (string.IsNullOrWhiteSpace(raw) || !TryParseSubmissionUtc(Column(cols, iSubmission), out submission)) continue;
                ObservationRecord obs;
                // Lines that ObservationConverter cannot parse are skipped rather than failing the
                // whole table, and so are lines without an observation time.
                try { obs = ObservationConverter.ParseObs80(raw); } catch { continue; }
                if (!obs.TimeUtc.HasValue) continue;
                // The delta is positive when the submission is later. An observation at 01:00
                // submitted at 07:30 the same day gives 6.5. Non-blank identified_as and station
                // values override those parsed from the line.
                records.Add(new WamoDeltaRecord
                {
                    ObservationUtc = obs.TimeUtc.Value,
                    SubmissionUtc = submission,
                    DeltaHours = (submission - obs.TimeUtc.Value).TotalHours,
                    ObjectId = string.IsNullOrWhiteSpace(Column(cols, iId)) ? obs.ObjectId : Column(cols, iId),
                    ObservatoryCode = string.IsNullOrWhiteSpace(Column(cols, iStation)) ? obs.ObservatoryCode : Column(cols, iStation),
                    RawObs80Line = raw
                });
            }
            return records;
        }

        /// <summary>
        /// Returns the first header that equals the name ignoring case, or -1. Names are not
        /// trimmed, so " source" does not match.
        /// </summary>
        private static int FindColumn(List<string> header, string name)
        {
            for (int i = 0; i < header.Count; i++)
                if (string.Equals(header[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// An index of -1 or past the row end gives "", so short rows and absent optional columns
        /// read as empty.
        /// </summary>
        private static string Column(List<string> cols, int index)
        {
            if (index < 0 || index >= cols.Count) return "";
            return cols[index] ?? "";
        }

        /// <summary>
        /// Splits one CSV line into fields without trimming them. For example a,"b,""c""",d gives a
        /// / b,"c" / d. A null or empty line gives one empty field.
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            List<string> values = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool quoted = false;
            int i = 0;
            while (i < (line ?? "").Length)
            {
                char ch = line[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote adds one literal quote and skips the second
                    // character.
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else if (ch == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }
                else
                {
                    if (ch == ',')
                    {
                        values.Add(sb.ToString());
                        sb.Length = 0;
                    }
                    else if (ch == '"')
                    {
                        // A quote starts quoting even in the middle of a field, so ab"c,d" yields
                        // the single field abc,d.
                        quoted = true;
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }
                i++;
            }
            // The last field is added after the loop, so "a," gives "a" and "".
            values.Add(sb.ToString());
            return values;
        }

        /// <summary>
        /// Opens TCP to port 443 and secures it with TLS 1.2 against the host name. It sends a GET
        /// request whose body is the JSON text, with null sent as "[]". It reads until the server
        /// closes the connection and returns the decoded body via ExtractHttpBody. Cancellation is
        /// checked before connecting and before each read.
        /// </summary>
        private static string SendGetWithBody(string host, string path, string body, WamoProgressDialog progress)
        {
            if (progress != null && progress.CancelRequested)
                throw new OperationCanceledException("WAMO wurde vom Anwender abgebrochen.");
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body ?? "[]");
            using (TcpClient client = new TcpClient())
            {
                // These timeouts bound each blocking write and read. The connect step has its own
                // 20-second limit below.
                client.SendTimeout = 60000;
                client.ReceiveTimeout = 60000;
                var connectAsync = client.BeginConnect(host, 443, null, null);
                if (!connectAsync.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)))
                    throw new TimeoutException("WAMO-Verbindungstimeout beim Verbinden mit " + host + ".");
                client.EndConnect(connectAsync);
                using (SslStream ssl = new SslStream(client.GetStream(), false))
                {
                    // Certificate revocation is not checked (last argument false).
                    ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
                    string request =
                        "GET " + path + " HTTP/1.1\r\n" +
                        "Host: " + host + "\r\n" +
                        "User-Agent: MPC-Obs-Film-Studio/1.0\r\n" +
                        "Accept: application/json\r\n" +
                        "Accept-Encoding: identity\r\n" +
                        "Content-Type: application/json; charset=utf-8\r\n" +
                        "Content-Length: " + bodyBytes.Length.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                        "Connection: close\r\n\r\n";
                    // Content-Length counts the UTF-8 bytes of the body, not its characters.
                    byte[] headerBytes = Encoding.ASCII.GetBytes(request);
                    ssl.Write(headerBytes, 0, headerBytes.Length);
                    ssl.Write(bodyBytes, 0, bodyBytes.Length);
                    ssl.Flush();
                    using (MemoryStream response = new MemoryStream())
                    {
                        byte[] buffer = new byte[32768];
                        while (true)
                        {
                            if (progress != null)
                            {
                                progress.Pulse();
                                if (progress.CancelRequested)
                                    throw new OperationCanceledException("WAMO wurde vom Anwender abgebrochen.");
                            }
                            int read;
                            // A receive timeout surfaces as an IOException from the stream. Every
                            // IOException here is reported as a TimeoutException.
                            try { read = ssl.Read(buffer, 0, buffer.Length); }
                            catch (IOException ex) { throw new TimeoutException("WAMO-Antworttimeout beim Lesen der API-Antwort.", ex); }
                            if (read <= 0) break;
                            response.Write(buffer, 0, read);
                        }
                        return ExtractHttpBody(response.ToArray());
                    }
                }
            }
        }


        /// <summary>
        /// Location can be empty for assemblies not loaded from a file. The application base
        /// directory is the fallback.
        /// </summary>
        private static string RuntimeBaseDirectory()
        {
            string assemblyFile = typeof(WamoApiRunner).Assembly.Location;
            if (!string.IsNullOrWhiteSpace(assemblyFile))
            {
                string dir = Path.GetDirectoryName(assemblyFile);
                if (!string.IsNullOrWhiteSpace(dir)) return dir;
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Splits the response at the first blank line and reads the status code from the first
        /// line; an unreadable status becomes 0, which fails the 2xx check. It undoes chunked
        /// encoding before gzip, the reverse of the order they are applied. For example, "HTTP/1.1
        /// 404 Not Found" gives 404 and throws with up to 1000 characters of the body.
        /// </summary>
        private static string ExtractHttpBody(byte[] responseBytes)
        {
            int headerEnd = FindHeaderEnd(responseBytes);
            if (headerEnd < 0) throw new InvalidDataException("WAMO-API lieferte keine gültige HTTP-Antwort.");
            string headerText = Encoding.ASCII.GetString(responseBytes, 0, headerEnd);
            int firstLineEnd = headerText.IndexOf("\r\n", StringComparison.Ordinal);
            string status = firstLineEnd >= 0 ? headerText.Substring(0, firstLineEnd) : headerText;
            Match statusMatch = Regex.Match(status, @"HTTP/\d(?:\.\d)?\s+(\d{3})");
            int statusCode = statusMatch.Success ? int.Parse(statusMatch.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            // Skips the CR LF CR LF that ends the headers.
            int bodyOffset = headerEnd + 4;
            byte[] body = new byte[Math.Max(0, responseBytes.Length - bodyOffset)];
            Buffer.BlockCopy(responseBytes, bodyOffset, body, 0, body.Length);
            // Matches only a header whose whole value is "chunked" (any case). A value list such
            // as "gzip, chunked" is not decoded.
            if (Regex.IsMatch(headerText, @"(?im)^Transfer-Encoding:\s*chunked\s*$")) body = DecodeChunked(body);
            if (Regex.IsMatch(headerText, @"(?im)^Content-Encoding:\s*gzip\s*$"))
            {
                using (MemoryStream input = new MemoryStream(body))
                using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream())
                {
                    gzip.CopyTo(output);
                    body = output.ToArray();
                }
            }
            // The body is decoded before the status check so that an error message can include the
            // server's text.
            string text = Encoding.UTF8.GetString(body);
            if (statusCode < 200 || statusCode >= 300)
                throw new InvalidOperationException("WAMO-API HTTP " + statusCode.ToString(CultureInfo.InvariantCulture) + ": " + Truncate(text, 1000));
            return text;
        }

        /// <summary>
        /// Returns the index of the first CR LF CR LF, which equals the header length without the
        /// blank line, or -1 if there is none.
        /// </summary>
        private static int FindHeaderEnd(byte[] bytes)
        {
            for (int i = 0; i + 3 < bytes.Length; i++)
                if (bytes[i] == 13 && bytes[i + 1] == 10 && bytes[i + 2] == 13 && bytes[i + 3] == 10)
                    return i;
            return -1;
        }

        /// <summary>
        /// Reads chunks of the form hex size, optional ;extension, CRLF, data, CRLF. For example
        /// "5\r\nhello\r\n0\r\n\r\n" gives "hello". It stops at size 0, at an unparsable size or at
        /// a truncated chunk, returns what was decoded so far and ignores trailers.
        /// </summary>
        private static byte[] DecodeChunked(byte[] body)
        {
            using (MemoryStream output = new MemoryStream())
            {
                int i = 0;
                while (i < body.Length)
                {
                    int lineEnd = FindCrlf(body, i);
                    if (lineEnd < 0) break;
                    string sizeText = Encoding.ASCII.GetString(body, i, lineEnd - i).Split(';')[0].Trim();
                    int size;
                    if (!int.TryParse(sizeText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out size)) break;
                    i = lineEnd + 2;
                    // A chunk that runs past the end is dropped entirely, not copied in part.
                    if (size == 0 || i + size > body.Length) break;
                    output.Write(body, i, size);
                    i += size;
                    // The CRLF after the data is skipped only when present, so a missing one does
                    // not shift the next size line.
                    if (i + 1 < body.Length && body[i] == 13 && body[i + 1] == 10) i += 2;
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Finds the first CR LF at or after start. A negative start is clamped to 0.
        /// </summary>
        private static int FindCrlf(byte[] bytes, int start)
        {
            for (int i = Math.Max(0, start); i + 1 < bytes.Length; i++)
                if (bytes[i] == 13 && bytes[i + 1] == 10)
                    return i;
            return -1;
        }

        /// <summary>
        /// Expects a top-level JSON object and reads records only from its "found" entry. Null
        /// input is treated as "{}", and a non-object root gives an empty list. The raised limits
        /// let large or deeply nested responses deserialize.
        /// </summary>
        private static List<WamoDeltaRecord> ParseWamoJson(string json)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            ser.RecursionLimit = 4096;
            Dictionary<string, object> root = ser.DeserializeObject(json ?? "{}") as Dictionary<string, object>;
            List<WamoDeltaRecord> result = new List<WamoDeltaRecord>();
            if (root == null) return result;
            object found;
            if (root.TryGetValue("found", out found))
                ParseFoundValue(found, result);
            return result;
        }

        /// <summary>
        /// "found" may be one object or an array of objects. Array elements that are not objects
        /// are ignored.
        /// </summary>
        private static void ParseFoundValue(object value, List<WamoDeltaRecord> result)
        {
            Dictionary<string, object> map = value as Dictionary<string, object>;
            if (map != null)
            {
                ParseFoundMap(map, result);
                return;
            }
            foreach (object item in JsonItems(value))
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row != null) ParseFoundMap(row, result);
            }
        }

        /// <summary>
        /// Each entry's value may be one object or an array of objects. The row's obs80 field is
        /// preferred, and the entry key is used as the raw line otherwise. The submission time
        /// comes from the first non-blank of the listed keys in order and must contain a date-time
        /// pattern to count.
        /// </summary>
        private static void ParseFoundMap(Dictionary<string, object> map, List<WamoDeltaRecord> result)
        {
            foreach (KeyValuePair<string, object> pair in map)
            {
                foreach (object item in JsonItems(pair.Value))
                {
                    Dictionary<string, object> row = item as Dictionary<string, object>;
                    if (row == null) continue;
                    string raw = JsonString(row, "obs80");
                    if (string.IsNullOrWhiteSpace(raw)) raw = pair.Key;
                    string submittedText = FirstJsonString(row, "submitted_at", "submitted", "submission_utc", "submission_id", "submission_block_id");
                    DateTime submission;
                    if (string.IsNullOrWhiteSpace(raw) || !TryParseSubmissionUtc(submittedText, out submission)) continue;
                    ObservationRecord obs;
                    try { obs = ObservationConverter.ParseObs80(raw); } catch { continue; }
                    if (!obs.TimeUtc.HasValue) continue;
                    result.Add(new WamoDeltaRecord
                    {
                        ObservationUtc = obs.TimeUtc.Value,
                        SubmissionUtc = submission,
                        DeltaHours = (submission - obs.TimeUtc.Value).TotalHours,
                        ObjectId = obs.ObjectId,
                        ObservatoryCode = obs.ObservatoryCode,
                        RawObs80Line = raw
                    });
                }
            }
        }

        /// <summary>
        /// JavaScriptSerializer returns JSON arrays as object[], which are expanded here. A single
        /// value yields itself and null yields nothing.
        /// </summary>
        private static IEnumerable<object> JsonItems(object value)
        {
            object[] array = value as object[];
            if (array != null) { foreach (object o in array) yield return o; }
            else if (value != null) yield return value;
        }

        private static string FirstJsonString(Dictionary<string, object> row, params string[] keys)
        {
            foreach (string k in keys)
            {
                string v = JsonString(row, k);
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return "";
        }

        /// <summary>
        /// A missing key or null value gives "". Numbers and other values are formatted with the
        /// invariant culture.
        /// </summary>
        private static string JsonString(Dictionary<string, object> row, string key)
        {
            object value;
            if (row == null || !row.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Finds the first yyyy-MM-dd, T or space, HH:mm:ss pattern, with optional fraction,
        /// anywhere in the text and reads it as UTC. A trailing offset such as +02:00 is outside
        /// the match, so it has no effect on the result.
        /// </summary>
        private static bool TryParseSubmissionUtc(string text, out DateTime value)
        {
            value = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(text)) return false;
            Match m = Regex.Match(text, @"\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}(?:\.\d+)?");
            if (!m.Success) return false;
            if (!DateTime.TryParse(m.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value)) return false;
            value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
            return true;
        }

        /// <summary>
        /// Builds a JSON array of strings; for example a and b"c give ["a","b\"c"]. A null sequence
        /// gives [] and null entries become "".
        /// </summary>
        private static string BuildJsonArray(IEnumerable<string> lines)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            bool first = true;
            foreach (string line in lines ?? new List<string>())
            {
                if (!first) sb.Append(',');
                first = false;
                AppendJsonString(sb, line ?? "");
            }
            sb.Append(']');
            return sb.ToString();
        }

        private static void AppendJsonString(StringBuilder sb, string value)
        {
            sb.Append('"');
            foreach (char c in value ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (char.IsControl(c)) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Writes a header and one row per record, with times to the second. The output is UTF-8
        /// with a byte-order mark, as Encoding.UTF8 emits one. A null sequence gives a header-only
        /// file.
        /// </summary>
        private static void WriteDebugTable(string path, IEnumerable<WamoDeltaRecord> records)
        {
            List<string> lines = new List<string>();
            lines.Add("observation_utc,submission_utc,delta_hours,object,station,obs80_raw");
            foreach (WamoDeltaRecord r in records ?? new List<WamoDeltaRecord>())
            {
                StringBuilder sb = new StringBuilder();
                AppendCsv(sb, r.ObservationUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(',');
                AppendCsv(sb, r.SubmissionUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(',');
                // Up to eight decimals with no trailing zeros, so 6.5 is written as 6.5 and 2.0 as
                // 2.
                sb.Append(r.DeltaHours.ToString("0.########", CultureInfo.InvariantCulture)).Append(',');
                AppendCsv(sb, r.ObjectId).Append(',');
                AppendCsv(sb, r.ObservatoryCode).Append(',');
                AppendCsv(sb, r.RawObs80Line);
                lines.Add(sb.ToString());
            }
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }

        /// <summary>
        /// Quotes a value only when it contains a comma, quote or line break, doubling inner
        /// quotes. For example say"hi becomes "say""hi". Returns the builder so calls can be
        /// chained.
        /// </summary>
        private static StringBuilder AppendCsv(StringBuilder sb, string value)
        {
            string v = value ?? "";
            if (v.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0) sb.Append('"').Append(v.Replace("\"", "\"\"")).Append('"');
            else sb.Append(v);
            return sb;
        }

        /// <summary>
        /// Null gives "". A longer value is cut to length and "..." is appended, so the result can
        /// be three characters longer than length.
        /// </summary>
        private static string Truncate(string value, int length)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= length) return value ?? "";
            return value.Substring(0, length) + "...";
        }
    }
}
