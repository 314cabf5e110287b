// Stand-in: a small replacement for the adapter attributes and message levels of the host's libraries, which are
// not had here. Written from the adapter's calls alone; the attributes only carry their values.
using System;

namespace Gemstone.ComponentModel.DataAnnotations
{
    /// <summary>
    /// Gives a property the label shown for it in a user interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class LabelAttribute(string label) : Attribute
    {
        public string Label { get; } = label;
    }
}

namespace Gemstone.Diagnostics
{
    public enum MessageLevel
    {
        Info,
        Warning,
        Error
    }
}

namespace Gemstone.Timeseries.Adapters
{
    public enum ProtocolType
    {
        Measurement
    }

    public enum UIVisibility
    {
        Input
    }

    /// <summary>
    /// Marks a public property that <c>Initialize</c> sets from the connection-string setting of the same name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ConnectionStringParameterAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AdapterProtocolAttribute(string acronym, string name, ProtocolType type, UIVisibility visibility, bool supportsConnectionTest) : Attribute
    {
        public string Acronym { get; } = acronym;
        public string Name { get; } = name;
        public ProtocolType Type { get; } = type;
        public UIVisibility Visibility { get; } = visibility;
        public bool SupportsConnectionTest { get; } = supportsConnectionTest;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class UIAdapterProtocolAttribute(string acronym, string resourceAssembly, string resourceName) : Attribute
    {
        public string Acronym { get; } = acronym;
        public string ResourceAssembly { get; } = resourceAssembly;
        public string ResourceName { get; } = resourceName;
    }
}
