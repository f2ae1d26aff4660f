// Stand-in for the WMI repository of the Windows host: namespaces, classes and instances kept as one JSON file
// a namespace in a folder on disk, shared by the System.Management stand-in and the mofcomp stand-in.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A property of a WMI class: its CIM type (boolean, uint32, sint32, string, datetime, string[]) and whether it is a key.
    /// </summary>
    public record WmiProperty(string Type, bool Key);

    /// <summary>
    /// A WMI namespace: its classes and the instances of each.
    /// </summary>
    public class WmiNamespace
    {
        public Dictionary<string, Dictionary<string, WmiProperty>> Classes { get; set; } = new();

        public Dictionary<string, List<Dictionary<string, JsonElement>>> Instances { get; set; } = new();

        /// <summary>
        /// The properties of a class, or an exception when the class is not defined.
        /// </summary>
        public Dictionary<string, WmiProperty> Class(string className)
        {
            return Classes.TryGetValue(className, out var properties) ? properties : throw new InvalidOperationException("Invalid class " + className);
        }

        public List<Dictionary<string, JsonElement>> InstancesOf(string className)
        {
            Class(className);
            return Instances.TryGetValue(className, out var instances) ? instances : Instances[className] = new();
        }
    }

    /// <summary>
    /// The folder of the repository: WMI_REPOSITORY, else wmi-repository in the temporary folder.
    /// </summary>
    public static class WmiRepository
    {
        public static string Folder => Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? Path.Combine(Path.GetTempPath(), "wmi-repository");

        /// <summary>
        /// Reads a namespace (\\.\root\x and root\x are one); an undefined one throws, unless create is set.
        /// </summary>
        public static WmiNamespace Load(string path, bool create = false)
        {
            string file = FileOf(path);
            if (File.Exists(file))
                return JsonSerializer.Deserialize<WmiNamespace>(File.ReadAllText(file));
            return create ? new WmiNamespace() : throw new InvalidOperationException("Invalid namespace " + path);
        }

        public static void Save(string path, WmiNamespace data)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FileOf(path), JsonSerializer.Serialize(data));
        }

        private static string FileOf(string path)
        {
            return Path.Combine(Folder, Regex.Replace(path, @"^\\\\[^\\]*\\", "").ToLowerInvariant().Replace('\\', '.') + ".json");
        }
    }
}
