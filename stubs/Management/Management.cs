// Stand-in for System.Management's WMI query (Windows only; Mono's throws NotImplementedException):
// "Win32_UserAccount" lists this machine's local accounts, read from /etc/passwd.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ObjectQuery
    {
        public string ClassName { get; protected set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string className)
        {
            ClassName = className;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only Win32_UserAccount is answered, with user names from /etc/passwd, and any other
            // class throws NotSupportedException. Real WMI runs any class's query and lists
            // Windows accounts.
            if (query.ClassName != "Win32_UserAccount")
                throw new NotSupportedException(query.ClassName);
            ManagementObjectCollection found = new ManagementObjectCollection();
            found.AddRange(File.ReadAllLines("/etc/passwd")
                .Where(line => line.Contains(":"))
                .Select(line => new ManagementObject(line.Split(':')[0])));
            return found;
        }

        public void Dispose() { }
    }

    /// <summary>The objects a query found; the file read holds nothing open, so Dispose has nothing to release.</summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        private readonly string name;

        internal ManagementObject(string name)
        {
            this.name = name;
        }

        public object this[string property]
        {
            get
            {
                // Only Name can be read here, while real Win32_UserAccount objects also give
                // Domain, SID and more.
                if (property != "Name")
                    throw new ManagementException("Not found");
                return name;
            }
        }

        public void Dispose() { }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }
}
