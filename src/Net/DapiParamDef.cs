namespace RALRETRA.Connector.Net
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Parameter types; the values are the native type codes. Native code 11 has no member.
    /// </summary>
    public enum DapiCParamType
    {
        BOOLEAN = 0,
        LONG = 1,
        DOUBLE = 2,
        STRING = 3,
        BINARY = 4,
        DATE = 5,
        TIME = 6,
        DATETIME = 7,
        TIMESTAMP = 8,
        XML = 9,
        TABULAR = 10
    }

    public class DapiExtraInfo
    {
        private string path;
        private bool encrypted;

        public DapiExtraInfo(string path, bool encrypted)
        {
            this.path = path;
            this.encrypted = encrypted;
        }

        public string Path { get { return path; } }
        public bool Encrypted { get { return encrypted; } }
    }

    public class DapiExtraInfoCollection : List<DapiExtraInfo>
    {
    }

    public class DapiParamDef
    {
        private string name;
        private DapiCParamType type;
        private bool encrypted;
        private DapiExtraInfoCollection extraInfo;

        public DapiParamDef(string name, DapiCParamType type, bool encrypted) : this(name, type, encrypted, null) { }

        public DapiParamDef(string name, DapiCParamType type, bool encrypted, DapiExtraInfoCollection extraInfo)
        {
            this.name = name;
            this.type = type;
            this.encrypted = encrypted;
            this.extraInfo = extraInfo;
        }

        public string Name { get { return name; } }
        public DapiCParamType Type { get { return type; } }
        public bool Encrypted { get { return encrypted; } }
        /// <summary>Extra info of a plain input or output parameter; null for set and rowset columns.</summary>
        public DapiExtraInfoCollection ExtraInfo { get { return extraInfo; } }
    }

    /// <summary>
    /// Definitions keyed by name, enumerated in the order they were added.
    /// </summary>
    public class DapiParamDefCollection : OrderedDictionary<string, DapiParamDef>
    {
        public void Add(DapiParamDef def)
        {
            Add(def.Name, def);
        }
    }

    /// <summary>
    /// Column definitions of each rowset, keyed by the rowset parameter's name.
    /// </summary>
    public class DapiRowsetParamDefCollection : Dictionary<string, DapiParamDefCollection>
    {
    }

    /// <summary>
    /// Parameter values keyed by name.
    /// </summary>
    public class DapiParamCollection : Dictionary<string, object>
    {
    }
}
