/*
 * Tests the VASConv program by running it in-process with an input path and an output path.
 * WriteSettings builds a settings file from name/type/value tuples. Run starts the program and
 * returns what it printed. Each test checks that printed code, which is "0" on success, "-1" for
 * wrong arguments and "-2" for an unreadable file, and checks the JSON array the program writes.
 * Each test gets its own temporary folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VASConv.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder named by a
        /// new Guid.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Returns the program's console output, not the exit code that ExecuteAssemblyByName gives
        /// back.
        /// </summary>
        static string Run(params string[] args)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            // The finally block restores Console.Out even if the program throws, so output from
            // later tests does not go into this writer.
            try { AppDomain.CurrentDomain.ExecuteAssemblyByName("VASConv", args); }
            finally { Console.SetOut(previous); }
            return output.ToString();
        }

        // Made the way the settings file is: BinaryFormatter, Base64, ASCII, gzip.
        string WriteSettings(List<Tuple<string, Type, object>> settings)
        {
            // The file name is fixed, so a second call in the same test overwrites the first file.
            var path = Path.Combine(folder, "settings.dat");
            // The usings are disposed in reverse order, so the GZipStream is closed first and
            // writes its trailer before the file closes.
            using (var blob = new MemoryStream())
            using (var file = File.Create(path))
            using (var zip = new GZipStream(file, CompressionMode.Compress))
            {
                new BinaryFormatter().Serialize(blob, settings);
                var text = Encoding.ASCII.GetBytes(Convert.ToBase64String(blob.ToArray()));
                zip.Write(text, 0, text.Length);
            }
            return path;
        }

        /// <summary>
        /// Records the static type T, so a null string still gets typeof(string).
        /// </summary>
        static Tuple<string, Type, object> Entry<T>(string name, T value) => Tuple.Create(name, typeof(T), (object)value);

        [Fact]
        public void ConvertsEachHandledTypeIntoItsField()
        {
            var guid = Guid.NewGuid();
            var date = new DateTime(2024, 5, 6, 7, 8, 9);
            var input = WriteSettings(new List<Tuple<string, Type, object>>
            {
                Entry("int", 42), Entry("string", "text"), Entry("double", 1.5), Entry("bool", true),
                Entry("guid", guid), Entry("date", date), Entry("null", (string)null), Entry("long", 9L),
                Entry("drawingPoint", new System.Drawing.Point(1, 2)), Entry("drawingSize", new System.Drawing.Size(3, 4)),
                Entry("windowsPoint", new System.Windows.Point(5.5, 6.5)), Entry("windowsSize", new System.Windows.Size(7.5, 8.5)),
            });
            var output = Path.Combine(folder, "settings.json");

            Assert.Equal("0", Run(input, output));

            var entries = JArray.Parse(File.ReadAllText(output)).ToDictionary(e => (string)e["Name"]);
            // Twelve entries go in, and the one with a null value is expected to be dropped, which
            // leaves 11.
            Assert.Equal(11, entries.Count);
            Assert.False(entries.ContainsKey("null"));
            Assert.Equal("System.Int64", (string)entries["long"]["Type"]);
            Assert.Equal("System.Int32", (string)entries["int"]["Type"]);
            Assert.Equal(42, (int)entries["int"]["IntValue"]);
            Assert.Equal("text", (string)entries["string"]["StringValue"]);
            Assert.Equal(1.5, (double)entries["double"]["DoubleValue"]);
            Assert.True((bool)entries["bool"]["BoolValue"]);
            Assert.Equal(guid, (Guid)entries["guid"]["GuidValue"]);
            Assert.Equal(date, (DateTime)entries["date"]["DateValue"]);
            // Drawing points and sizes are expected as intX/intY, while the System.Windows ones
            // below use doubleX/doubleY.
            Assert.Equal(new[] { 1, 2 }, new[] { (int)entries["drawingPoint"]["intX"], (int)entries["drawingPoint"]["intY"] });
            Assert.Equal(new[] { 3, 4 }, new[] { (int)entries["drawingSize"]["intX"], (int)entries["drawingSize"]["intY"] });
            Assert.Equal(new[] { 5.5, 6.5 }, new[] { (double)entries["windowsPoint"]["doubleX"], (double)entries["windowsPoint"]["doubleY"] });
            Assert.Equal(new[] { 7.5, 8.5 }, new[] { (double)entries["windowsSize"]["doubleX"], (double)entries["windowsSize"]["doubleY"] });
        }

        [Fact]
        public void ReportsWrongArgumentsAndUnreadableInput()
        {
            var input = Path.Combine(folder, "settings.dat");
            var output = Path.Combine(folder, "settings.json");
            // With only one argument the program is expected to print "-1".
            Assert.Equal("-1", Run(input));

            File.WriteAllText(input, "not a settings file");
            Assert.Equal("-2", Run(input, output));
            Assert.False(File.Exists(output));

            // This overwrites the input path with a real settings file. Version is not a handled
            // type, so the whole file is expected to be rejected with "-2" and no JSON is written,
            // rather than that entry being skipped.
            WriteSettings(new List<Tuple<string, Type, object>> { Entry("int", 42), Entry("version", new Version(1, 2)) });
            Assert.Equal("-2", Run(input, output));
            Assert.False(File.Exists(output));
        }
    }
}
