// Stand-in for the System.Management client of WMI, the Windows host: only the members the provider, its example
// and its tests call, doing the work on the repository of WmiRepository.cs.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A WMI namespace to query, such as root\SupportAssist.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>
    /// A WQL query; SELECT * FROM Class is the one form read.
    /// </summary>
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementPath
    {
    }

    public record PropertyData(string Name, object Value);

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        /// <summary>
        /// The instances of the queried class in the scope's namespace.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(_query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new InvalidOperationException("Invalid query " + _query.QueryString);
            string className = match.Groups[1].Value;
            WmiNamespace data = WmiRepository.Load(_scope.Path);
            return new ManagementObjectCollection(data.InstancesOf(className)
                .Select(values => new ManagementObject(_scope.Path, className, data.Class(className), values)).ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A WMI class, to create instances of.
    /// </summary>
    public class ManagementClass
    {
        private readonly string _scope;
        private readonly string _className;

        public ManagementClass(string scope, string path, ObjectGetOptions options)
        {
            _scope = scope;
            _className = path;
        }

        /// <summary>
        /// A new instance with every property null; throws when the namespace or the class is not defined.
        /// </summary>
        public ManagementObject CreateInstance()
        {
            Dictionary<string, WmiProperty> properties = WmiRepository.Load(_scope).Class(_className);
            return new ManagementObject(_scope, _className, properties, properties.Keys.ToDictionary(name => name, name => JsonSerializer.SerializeToElement<object>(null)));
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

        public ManagementPath Put()
        {
            Store(instances => instances.Add(new Dictionary<string, JsonElement>(_values)));
            return new ManagementPath();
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

        private static object FromJson(JsonElement value, string type)
        {
            if (value.ValueKind == JsonValueKind.Null)
                return null;
            switch (type)
            {
                case "boolean":
                    return value.GetBoolean();
                case "uint32":
                    return value.GetUInt32();
                case "sint32":
                    return value.GetInt32();
                case "string[]":
                    return value.Deserialize<string[]>();
                default:
                    return value.GetString();
            }
        }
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
}
