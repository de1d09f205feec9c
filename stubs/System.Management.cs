// Stand-in for WMI (System.Management), which does not work under Mono: a plain replacement
// with only the members BRAVIRASecurity calls. It finds no USB drive and no BIOS serial
// number, so every query gives an empty collection and the licence check runs as on a PC
// with neither.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> Objects = new List<ManagementObject>();
        public IEnumerator GetEnumerator() { return Objects.GetEnumerator(); }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string Query) { }
        public ManagementObjectSearcher(string Scope, string Query) { }
        public ManagementObjectCollection Get() { return new ManagementObjectCollection(); }
    }

    public class ManagementClass
    {
        public ManagementClass(string Path) { }
        public ManagementObjectCollection GetInstances() { return new ManagementObjectCollection(); }
    }

    public class PropertyData
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class QualifierData
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : List<PropertyData> { }

    public class QualifierDataCollection : List<QualifierData> { }

    public class ManagementObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
        public QualifierDataCollection Qualifiers { get; } = new QualifierDataCollection();

        public object GetPropertyValue(string Name)
        {
            foreach (PropertyData Data in Properties)
                if (Data.Name == Name)
                    return Data.Value;
            throw new ManagementException("Not found");
        }

        public object this[string Name] { get { return GetPropertyValue(Name); } }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string Message) : base(Message) { }
    }
}
