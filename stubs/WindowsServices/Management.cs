// Stand-in for WMI's Win32_Service (System.Management), used when building off Windows. It answers
// from the services file of the System.ServiceProcess stand-in. Only the members that
// OpusServiceManager calls are here.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        /// <summary>
        /// Answers the one query form that the tool sends, SELECT * FROM Win32_Service WHERE Name = '...',
        /// with \' and \\ in the name undone.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(_queryString, @"^SELECT \* FROM Win32_Service WHERE Name = '((?:[^'\\]|\\.)*)'$");
            if (!match.Success)
            {
                throw new NotSupportedException("The stand-in does not answer the query " + _queryString);
            }

            var name = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
            return new ManagementObjectCollection(ServicesFile.Read()
                .Where(s => ServicesFile.IsNamed(s, name))
                .Select(s => new ManagementObject(s)));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _objects = objects.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class ManagementBaseObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();

        public object this[string propertyName]
        {
            get { return Properties.TryGetValue(propertyName, out var property) ? property.Value : null; }
            set { Properties[propertyName] = new PropertyData { Value = value }; }
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string[] service)
        {
            this["Name"] = service[ServicesFile.Name];
            this["StartName"] = service[ServicesFile.StartName];
            this["PathName"] = service[ServicesFile.PathName];
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Only Win32_Service.Change, and of its parameters only StartName: it is written into the
        /// services file, and ReturnValue is 0 as a uint32, as WMI answers on success.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (methodName != "Change")
            {
                throw new NotSupportedException("The stand-in does not implement the method " + methodName);
            }

            ServicesFile.Change((string) this["Name"], ServicesFile.StartName, (string) inParameters["StartName"]);
            var outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = 0u;
            return outParameters;
        }
    }
}
