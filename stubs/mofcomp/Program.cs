// Stand-in for mofcomp.exe, the MOF compiler of WMI, the Windows host: `mofcomp FILE` defines the namespaces
// (instance of __Namespace) and classes that FILE declares in the repository of the System.Management stand-in,
// keeping the instances already there. It exits 0 on success, else prints why and exits 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;

namespace MofCompiler
{
    public static class Program
    {
        private static readonly Regex _declaration = new Regex(@"\G\s*(?:#pragma\s+namespace\s*\(\s*""(?<namespace>[^""]+)""\s*\)"
            + @"|instance\s+of\s+__Namespace\s*\{\s*Name\s*=\s*""(?<instance>\w+)""\s*;\s*\}\s*;"
            + @"|class\s+(?<class>\w+)\s*\{(?<properties>[^}]*)\}\s*;)");

        /// <summary>
        /// Only a [key] qualifier and the types boolean, uint32, string and datetime, with or
        /// without [], are read. The real mofcomp also takes other qualifiers, types such as sint32
        /// and default values.
        /// </summary>
        private static readonly Regex _property = new Regex(@"\G\s*(?<key>\[key\]\s*)?(?<type>boolean|uint32|string|datetime)\s+(?<name>\w+)\s*(?<array>\[\])?\s*;");

        public static int Main(string[] args)
        {
            try
            {
                string text = Regex.Replace(File.ReadAllText(args[0]), @"//[^\n]*|/\*.*?\*/", "", RegexOptions.Singleline);
                string scope = "root";
                var namespaces = new Dictionary<string, WmiNamespace>(StringComparer.OrdinalIgnoreCase);
                int end = 0;
                for (Match declaration = _declaration.Match(text); declaration.Success; declaration = declaration.NextMatch())
                {
                    end = declaration.Index + declaration.Length;
                    if (declaration.Groups["namespace"].Success)
                    {
                        scope = declaration.Groups["namespace"].Value.Replace(@"\\", @"\");
                    }
                    else if (declaration.Groups["instance"].Success)
                    {
                        string path = scope + "\\" + declaration.Groups["instance"].Value;
                        namespaces[path] = namespaces.GetValueOrDefault(path) ?? WmiRepository.Load(path, true);
                    }
                    else
                    {
                        WmiNamespace data = namespaces[scope] = namespaces.GetValueOrDefault(scope) ?? WmiRepository.Load(scope);
                        data.Classes[declaration.Groups["class"].Value] = ReadProperties(declaration.Groups["properties"].Value);
                    }
                }

                // nothing is stored unless the whole file is read
                CheckRead(text, end);
                foreach (KeyValuePair<string, WmiNamespace> item in namespaces)
                    WmiRepository.Save(item.Key, item.Value);
                Console.WriteLine("mofcomp: " + args[0] + " compiled.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("mofcomp: " + ex.Message);
                return 1;
            }
        }

        private static Dictionary<string, WmiProperty> ReadProperties(string text)
        {
            var properties = new Dictionary<string, WmiProperty>();
            int end = 0;
            for (Match property = _property.Match(text); property.Success; property = property.NextMatch())
            {
                end = property.Index + property.Length;
                properties[property.Groups["name"].Value] = new WmiProperty(property.Groups["type"].Value + property.Groups["array"].Value, property.Groups["key"].Success);
            }

            CheckRead(text, end);
            return properties;
        }

        /// <summary>
        /// Throws when text is left after the last declaration read.
        /// </summary>
        private static void CheckRead(string text, int end)
        {
            if (!string.IsNullOrWhiteSpace(text.Substring(end)))
                throw new FormatException("can't read: " + text.Substring(end).Trim());
        }
    }
}
