/*
 * Converts a packed settings file to JSON: the input is gunzipped, read as ASCII Base64 text,
 * decoded and deserialized with BinaryFormatter into (name, type, value) tuples. SettingsBinder
 * limits which types the formatter may resolve, and each tuple with a value becomes a flat
 * SettingsValue record. Standard output reports -1 for a wrong argument count, -2 for any failure,
 * or 0 once the JSON is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.IO.Compression;

namespace VASConv
{
    class Program
    {
        /// <summary>
        /// Expects exactly two arguments: the input path first, then the output JSON path.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Write(-1);
                return;
            }

            try
            {
                // Unpacking runs gzip, then ASCII text, then Base64; malformed data at any stage
                // throws into the catch below.
                byte[] allBytes = System.Convert.FromBase64String(UnzipString(File.ReadAllBytes(args[0])));

                List<SettingsValue> exportList = new List<SettingsValue>();

                // Any root object other than this exact list type throws InvalidCastException,
                // reported as -2.
                List<Tuple<string, Type, object>> settingsBlob = (List<Tuple<string, Type, object>>)FromByteArray(allBytes);
                for (int i = 0; i < settingsBlob.Count; i++)
                {
                    var set = settingsBlob[i];
                    // Entries with a null value are dropped and never reach the JSON.
                    if (set.Item3 == null) continue;

                    var setExport = new SettingsValue();
                    setExport.Name = set.Item1;
                    setExport.Type = set.Item2.FullName;

                    // Dispatch is by the declared type name, and the value is cast to match. For
                    // example ("Count", typeof(int), 5) gives Type "System.Int32" and IntValue 5,
                    // with the other fields at defaults. A name not listed here, such as an enum,
                    // still yields a record with only Name and Type.
                    switch (set.Item2.FullName)
                    {
                        case "System.Int32":
                            setExport.IntValue = (int)set.Item3;
                            break;
                        case "System.String":
                            setExport.StringValue = (string)set.Item3;
                            break;
                        case "System.Double":
                            setExport.DoubleValue = (double)set.Item3;
                            break;
                        case "System.Boolean":
                            setExport.BoolValue = (bool)set.Item3;
                            break;
                        case "System.Guid":
                            setExport.GuidValue = (Guid)set.Item3;
                            break;
                        case "System.DateTime":
                            setExport.DateValue = (DateTime)set.Item3;
                            break;
                        // System.Drawing pairs fill intX/intY, the System.Windows pairs below fill
                        // doubleX/doubleY, and Width/Height map to X/Y.
                        case "System.Drawing.Point":
                            setExport.intX = ((System.Drawing.Point)set.Item3).X;
                            setExport.intY = ((System.Drawing.Point)set.Item3).Y;
                            break;
                        case "System.Windows.Point":
                            setExport.doubleX = ((System.Windows.Point)set.Item3).X;
                            setExport.doubleY = ((System.Windows.Point)set.Item3).Y;
                            break;
                        case "System.Windows.Size":
                            setExport.doubleX = ((System.Windows.Size)set.Item3).Width;
                            setExport.doubleY = ((System.Windows.Size)set.Item3).Height;
                            break;
                        case "System.Drawing.Size":
                            setExport.intX = ((System.Drawing.Size)set.Item3).Width;
                            setExport.intY = ((System.Drawing.Size)set.Item3).Height;
                            break;
                    }

                    exportList.Add(setExport);
                }

                // Writing happens only after every entry converts, so a failure partway leaves no
                // partial JSON.
                var jsonData = JsonConvert.SerializeObject(exportList);
                File.WriteAllText(args[1], jsonData);
            }
            catch
            {
                // Every exception collapses into the same -2 code with no message.
                Console.Write(-2);
                return;
            }

            Console.Write(0);
        }

        static object FromByteArray(byte[] ba)
        {
            using (var ms = new MemoryStream(ba))
                return new BinaryFormatter { Binder = new SettingsBinder() }.Deserialize(ms);
        }

        static void CopyTo(Stream src, Stream dest)
        {
            src.CopyTo(dest);
        }

        static string UnzipString(byte[] bytes)
        {
            using (var inputStream = new MemoryStream(bytes))
            using (var zip = new GZipStream(inputStream, CompressionMode.Decompress))
            using (var outputStream = new MemoryStream())
            {
                CopyTo(zip, outputStream);
                // Non-ASCII bytes would decode as '?', which then fails the Base64 step in Main.
                return Encoding.ASCII.GetString(outputStream.ToArray());
            }
        }

        static string ParseArgument(string[] args, string Name)
        {
            return args.SingleOrDefault(arg => { return ("--" + Name == new string(arg.TakeWhile(k => k != '=').ToArray())); })?
                .Split(new char[] { '=' }, 2).ElementAtOrDefault(1)?.Trim('\"');
        }
    }

    /// <summary>
    /// Admits only primitives, enums and the listed types; any other name, or one Type.GetType
    /// cannot resolve, raises SerializationException and aborts Deserialize.
    /// </summary>
    class SettingsBinder : SerializationBinder
    {
        /// <summary>
        /// UnitySerializationHolder is listed because the Type objects in each tuple's second item
        /// are serialized through it.
        /// </summary>
        static readonly Type[] allowedTypes =
        {
            typeof(List<Tuple<string, Type, object>>), typeof(Tuple<string, Type, object>), Type.GetType("System.UnitySerializationHolder"),
            typeof(string), typeof(Guid), typeof(DateTime), typeof(System.Drawing.Point), typeof(System.Drawing.Size), typeof(System.Windows.Point), typeof(System.Windows.Size)
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = Type.GetType(typeName + ", " + assemblyName);
            // Int32, Double and Boolean pass via IsPrimitive, so they are absent from the list.
            if (type != null && (type.IsPrimitive || type.IsEnum || allowedTypes.Contains(type)))
                return type;
            throw new SerializationException(typeName + " is not a settings type");
        }
    }

    [Serializable]
    class SettingsValue
    {
        public string Name { get; set; }
        public string Type { get; set; }

        public int IntValue { get; set; }
        public string StringValue { get; set; }
        public bool BoolValue { get; set; }
        public DateTime DateValue { get; set; }
        public double DoubleValue { get; set; }
        public int intX { get; set; }
        public int intY { get; set; }
        public double doubleX { get; set; }
        public double doubleY { get; set; }
        public Guid GuidValue { get; set; }
    }
}
