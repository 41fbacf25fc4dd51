// Replaces the maker's library PDT.BL.AXS.Managers, which can't be had: the connection-string source.
using System;

namespace PDT.BL.AXS.Managers
{
    /// <summary>Reads the connection string from the environment variable SYNORA_CONNECTION_STRING.</summary>
    public class ConnectionStringManager
    {
        public const string Variable = "SYNORA_CONNECTION_STRING";

        public string ConnectionString => Environment.GetEnvironmentVariable(Variable) ?? "";
    }
}

namespace PDT.BL.AXS.Managers.UserRights { /// <summary>Only imported by the project.</summary>
    internal static class NamespaceMarker { } }
