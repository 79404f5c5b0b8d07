/*
 * Sets up a throwaway copy of the program for one test: its build output and database copied into
 * a temporary folder, its config pointed at a stub HTTP server on a free loopback port, and that
 * server started as a python3 process. Tests fill Tables, then call Run, which writes Tables to
 * tables.json for the stub and runs the program under mono until it exits. Sql and Record query
 * the copied database through the sqlite3 command-line tool. Dispose stops the stub and deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace DataSync.Tests
{
    /// <summary>
    /// A copy of the program's build output in a temporary folder, with its own settings and its
    /// own catalogue data served by stubs/ebook-api/server.py on a free loopback port.
    /// </summary>
    sealed class Sandbox : IDisposable
    {
        static readonly string TestDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Works on forward-slash paths only: the test output path is mapped to the program's
        /// output path by swapping this segment.
        /// </summary>
        static readonly string ProgramDir = TestDir.Replace("/tests/DataSync.Tests/", "/src/");
        static readonly string StubScript = TestDir.Substring(0, TestDir.IndexOf("/tests/")) + "/stubs/ebook-api/server.py";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "datasync-" + Guid.NewGuid().ToString("N"));
        public string Db => Path.Combine(Dir, "dataAPP", "ebook.db");
        public string ServerFiles => Path.Combine(Dir, "server", "files");
        /// <summary>
        /// Maps a served table name to its rows; each row maps a column name to its value, and a
        /// null value is serialized as JSON null.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string>[]> Tables = new Dictionary<string, Dictionary<string, string>[]>();
        readonly Process server;

        public Sandbox(string companyname, string makethumbnilmode = "SHW")
        {
            Directory.CreateDirectory(Path.Combine(Dir, "dataAPP"));
            Directory.CreateDirectory(ServerFiles);
            // Only the top-level files are copied here; the database sits in a subfolder and is
            // copied on its own on the next line.
            foreach (string file in Directory.GetFiles(ProgramDir))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            File.Copy(Path.Combine(ProgramDir, "dataAPP", "ebook.db"), Db);

            // Binding to port 0 lets the system pick a free port, which is read and then released
            // so the stub can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string config = Path.Combine(Dir, "DataSync.exe.config");
            XDocument doc = XDocument.Load(config);
            var settings = new Dictionary<string, string>
            {
                { "companyname", companyname }, { "servername", "http://127.0.0.1:" + port }, { "makethumbnilmode", makethumbnilmode }
            };
            // Every add element gets its value from the three settings by key, so a config with
            // any other key throws KeyNotFoundException.
            foreach (XElement add in doc.Descendants("add"))
                add.SetAttributeValue("value", settings[(string)add.Attribute("key")]);
            doc.Save(config);

            server = Process.Start(new ProcessStartInfo("python3", $"\"{StubScript}\" {port} \"{Path.Combine(Dir, "server")}\"") { UseShellExecute = false });
            // Polls for up to about 10 seconds, 100 tries at 100 ms, and returns on the first
            // connection that succeeds; if none does, the constructor still ends normally.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
        }

        /// <summary>A record of the given column and value pairs.</summary>
        public static Dictionary<string, string> Row(params string[] pairs)
        {
            var row = new Dictionary<string, string>();
            // Reads the arguments as column and value pairs; a later duplicate column overwrites
            // an earlier one, and an odd count throws on the missing value.
            for (int i = 0; i < pairs.Length; i += 2)
                row[pairs[i]] = pairs[i + 1];
            return row;
        }

        /// <summary>A record for a per-address table: every column of the local table, "" unless given.</summary>
        public Dictionary<string, string> Record(string table, params string[] pairs)
        {
            var record = Sql($"select name from pragma_table_info('{table}')").ToDictionary(c => c, c => "");
            foreach (var pair in Row(pairs))
                record[pair.Key] = pair.Value;
            return record;
        }

        public void Image(string name, int width, int height)
        {
            string path = Path.Combine(ServerFiles, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A new Bitmap is blank, so the file differs only in its size; an existing file of
            // that name is overwritten.
            using (var bitmap = new Bitmap(width, height))
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }

        /// <summary>Runs mono DataSync.exe here in the C locale, pressing Return until its message box is closed.</summary>
        public int Run()
        {
            // Written anew on every run, so changes to Tables between runs reach the stub.
            File.WriteAllText(Path.Combine(Dir, "server", "tables.json"), JsonConvert.SerializeObject(Tables));
            var start = new ProcessStartInfo("mono", "DataSync.exe") { WorkingDirectory = Dir, UseShellExecute = false };
            start.EnvironmentVariables["LC_ALL"] = "C"; // as on a machine whose default code page is not UTF-8
            var program = Process.Start(start);
            // Checks every 500 ms; each time the program is still running, a Return key press is
            // sent, and after 120 checks, about a minute, it is killed and a TimeoutException is
            // thrown.
            for (int i = 0; !program.WaitForExit(500); i++)
            {
                if (i == 120)
                {
                    program.Kill();
                    throw new TimeoutException("DataSync did not end");
                }
                Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false }).WaitForExit();
            }
            return program.ExitCode;
        }

        public string[] Sql(string query)
        {
            // Double quotes in the query are backslash-escaped to survive the argument string;
            // sqlite3 prints one row per line with columns joined by "|", which is the form the
            // tests compare against.
            var sqlite = Process.Start(new ProcessStartInfo("sqlite3", $"\"{Db}\" \"{query.Replace("\"", "\\\"")}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8
            });
            string output = sqlite.StandardOutput.ReadToEnd();
            sqlite.WaitForExit();
            // Empty lines are dropped, so a statement with no output, such as an insert, gives an
            // empty array.
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            // The stub is stopped and awaited before the folder is deleted, as it serves files
            // from that folder.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
