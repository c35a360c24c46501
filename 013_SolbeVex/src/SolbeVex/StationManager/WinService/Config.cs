/*
 * Builds a map from option name to option values, first from the command-line arguments and then
 * from an optional XML file. It can also flatten such a map back into an argument array. A
 * command-line option wins over a file entry of the same key, because file entries are only added
 * for names not yet present. The XML holds a Params list of Param elements, each with a Name
 * attribute and a Values list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SolbeVex.StationManager.WinService
{
    [Serializable]
    [XmlRoot()]
    public class Config
    {
        public class Param
        {
            [XmlAttribute()]
            public string Name { get; set; }

            [XmlArray("Values"), XmlArrayItem("Value")]
            public List<string> Values;
        }

        [XmlArray("Params"), XmlArrayItem("Param")]
        public List<Param> Params { get; set; }

        public static Dictionary<string, string[]> GetArgumentMap(string path, string[] args)
        {
            Dictionary<string, string[]> result = new Dictionary<string, string[]>();

            // parse args
            int i = 0;
            // Skips leading arguments that do not start with a dash; every argument must be
            // non-empty, since its first character is read.
            while (i < args.Length)
            {
                if (args[i][0] != '-')
                    ++i;
                else
                    break;
            }

            // Example: args "x -Mode a b -debug" give mode -> [a, b] and debug -> [] once "x" is
            // skipped.
            while (i < args.Length)
            {
                // Option names lose their dash and are lowercased, so "-Mode" and "-mode" share
                // one key and only the first occurrence keeps its values.
                string name = args[i].Substring(1).ToLower();

                int begin = ++i;
                int end;
                for (end = i; end < args.Length; end++)
                {
                    if (args[end][0] == '-')
                        break;
                }
                string[] vals = new string[end - begin];
                int j = 0;
                for (i = begin; i < end; i++)
                {
                    vals[j] = args[i];
                    j++;
                }

                if (!result.ContainsKey(name))
                {
                    result.Add(name, vals);
                }
            }

            // use config file if exists
            if (File.Exists(path))
            {
                var xml = new XmlSerializer(typeof(Config));
                using (TextReader reader = new StreamReader(path))
                {
                    var conf = (Config)xml.Deserialize(reader);
                    foreach (var param in conf.Params)
                    {
                        // Names from the file are not lowercased, so they only match a
                        // command-line key when they are written in lowercase.
                        if (!result.ContainsKey(param.Name))
                        {
                            result.Add(param.Name, param.Values.ToArray());
                        }
                    }
                }
            }

            return result;
        }

        public static string[] GetArguments(Dictionary<string, string[]> argMap)
        {
            var list = new List<string>();
            foreach (var param in argMap)
            {
                // Each key becomes a dash-prefixed argument followed by its values; the order is
                // the dictionary's enumeration order, not the order of the original input.
                list.Add("-" + param.Key);
                foreach (var value in param.Value)
                {
                    list.Add(value);
                }
            }
            return list.ToArray();
        }
    }
}
