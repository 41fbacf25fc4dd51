// Replaces parts of the maker's PDT libraries, which can't be had: the SQL Server connection wrapper, plus
// namespaces the project only imports.
using System;
using System.Data.SqlClient;

namespace PDT
{
    /// <summary>Wraps a SqlConnection that it opens on creation.</summary>
    public class ImprovedSqlConnection
    {
        readonly SqlConnection connection;

        public ImprovedSqlConnection(string connectionString)
        {
            connection = new SqlConnection(connectionString);
            connection.Open();
        }

        public static implicit operator SqlConnection(ImprovedSqlConnection c) => c.connection;
    }
}

namespace PDT.BL.Common { /// <summary>Only imported by the project.</summary>
    internal static class NamespaceMarker { } }
namespace PDT.BL.Common.DB.Models { /// <summary>Only imported by the project.</summary>
    internal static class NamespaceMarker { } }
namespace PDT.BL.Common.Managers { /// <summary>Only imported by the project.</summary>
    internal static class NamespaceMarker { } }
namespace PDT.BL.Standard.Machines.Controller { /// <summary>Only imported by the project.</summary>
    internal static class NamespaceMarker { } }
namespace PDT.Data.Extensions { /// <summary>Only imported by the project.</summary>
    internal static class NamespaceMarker { } }
namespace PDT_Tek_NET { /// <summary>Only imported by the project.</summary>
    internal static class NamespaceMarker { } }
