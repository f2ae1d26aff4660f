// Stand-in for WMI, the Windows host: the System.Management members that the provider, its example and its tests
// call, working on a repository of namespaces, classes and instances kept as a JSON file a namespace in a folder,
// which the mofcomp stand-in shares.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A WMI namespace to query, such as root\SupportAssist.
    /// </summary>
    public record ManagementScope(string Path);

    /// <summary>
    /// A WQL query; SELECT * FROM Class is the one form read.
    /// </summary>
    public record ObjectQuery(string QueryString);

    public record ObjectGetOptions;

    public record PropertyData(string Name, object Value);

    public record ManagementObjectSearcher(ManagementScope Scope, ObjectQuery Query)
    {
        /// <summary>
        /// The instances of the queried class in the scope's namespace.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            // Only SELECT * FROM Class is accepted here, and any other WQL throws, where
            // System.Management hands the full query to WMI.
            Match match = Regex.Match(Query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new InvalidOperationException("Invalid query " + Query.QueryString);
            string className = match.Groups[1].Value;
            WmiNamespace data = WmiRepository.Load(Scope.Path);
            Dictionary<string, WmiProperty> properties = data.Class(className);
            return new ManagementObjectCollection(data.InstancesOf(className).Select(values => new ManagementObject(Scope.Path, className, properties, values)).ToList());
        }
    }

    public record ManagementObjectCollection(List<ManagementObject> Objects) : IEnumerable, IDisposable
    {
        public int Count => Objects.Count;

        public IEnumerator GetEnumerator() => Objects.GetEnumerator();

        /// <summary>
        /// Dispose does nothing in this stub, where System.Management's collection releases its COM
        /// objects.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A WMI class, to create instances of.
    /// </summary>
    public record ManagementClass(string Scope, string Path, ObjectGetOptions Options)
    {
        /// <summary>
        /// A new instance with every property null; throws when the namespace or the class is not defined.
        /// </summary>
        public ManagementObject CreateInstance()
        {
            // An undefined namespace or class throws InvalidOperationException here, where
            // System.Management throws ManagementException.
            Dictionary<string, WmiProperty> properties = WmiRepository.Load(Scope).Class(Path);
            return new ManagementObject(Scope, Path, properties, properties.Keys.ToDictionary(name => name, name => JsonSerializer.SerializeToElement<object>(null)));
        }
    }

    /// <summary>
    /// An instance of a WMI class: Put() stores a copy of it in place of the instance with the same keys.
    /// </summary>
    public class ManagementObject
    {
        private readonly string _scope;
        private readonly string _className;
        private readonly Dictionary<string, WmiProperty> _properties;
        private readonly Dictionary<string, JsonElement> _values;

        internal ManagementObject(string scope, string className, Dictionary<string, WmiProperty> properties, Dictionary<string, JsonElement> values)
        {
            _scope = scope;
            _className = className;
            _properties = properties;
            _values = values;
        }

        /// <summary>
        /// A property's value as its CIM type; setting a value that the type can't hold, or a property the class lacks, throws.
        /// </summary>
        public object this[string propertyName]
        {
            get => FromJson(_values[propertyName], _properties[propertyName].Type);
            set
            {
                JsonElement element = JsonSerializer.SerializeToElement(value);
                FromJson(element, _properties[propertyName].Type);
                _values[propertyName] = element;
            }
        }

        public IEnumerable<PropertyData> Properties => _properties.Keys.Select(name => new PropertyData(name, this[name]));

        /// <summary>
        /// Put returns nothing in this stub, where System.Management returns the ManagementPath of
        /// the stored instance.
        /// </summary>
        public void Put()
        {
            Store(instances => instances.Add(new Dictionary<string, JsonElement>(_values)));
        }

        public void Delete()
        {
            Store(instances => { });
        }

        /// <summary>
        /// Removes the stored instance with this object's keys, applies the change and saves the namespace.
        /// </summary>
        private void Store(Action<List<Dictionary<string, JsonElement>>> change)
        {
            WmiNamespace data = WmiRepository.Load(_scope);
            List<Dictionary<string, JsonElement>> instances = data.InstancesOf(_className);
            instances.RemoveAll(instance => _properties.Where(property => property.Value.Key).All(property => JsonElement.DeepEquals(instance[property.Key], _values[property.Key])));
            change(instances);
            WmiRepository.Save(_scope, data);
        }

        private static object FromJson(JsonElement value, string type) => value.ValueKind == JsonValueKind.Null ? null : type switch
        {
            "boolean" => value.GetBoolean(),
            "uint32" => value.GetUInt32(),
            "string[]" => value.Deserialize<string[]>(),
            _ => value.GetString(),
        };
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// The DMTF text of a time: yyyymmddHHMMSS.mmmmmm and the offset from UTC in minutes, such as 20261210180000.000000+060.
        /// </summary>
        public static string ToDmtfDateTime(DateTime date)
        {
            DateTime local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
            return local.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A property of a WMI class: its CIM type (boolean, uint32, string, datetime, string[]) and whether it is a key.
    /// </summary>
    public record WmiProperty(string Type, bool Key);

    /// <summary>
    /// A WMI namespace: its classes and the instances of each.
    /// </summary>
    public class WmiNamespace
    {
        public Dictionary<string, Dictionary<string, WmiProperty>> Classes { get; set; } = new();

        public Dictionary<string, List<Dictionary<string, JsonElement>>> Instances { get; set; } = new();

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
