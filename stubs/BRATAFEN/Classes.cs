// Replaces the maker's BRATAFEN libraries (BRATAFEN.BL.Common.Classes, .Standard.Machines, .Data), which can't be
// had: the types the project names from them.
using System;
using System.Data;
using PDT.BL.Common.Extensions;

namespace BRATAFEN.BL.Common.Classes
{
    public enum UserSystemType
    {
        pdt,
        ad
    }

    public static class SqlTextExtensions
    {
        public static PDT.BL.Common.DB.SqlText AsSqlText(this string sql) => new PDT.BL.Common.DB.SqlText(sql);
    }

    /// <summary>The queue's logger: writes formatted debug lines through the PDT logger.</summary>
    public class AxLog
    {
        readonly PDT.BL.Common.Classes.AxLog inner;

        public AxLog(string name) { inner = PDT.BL.Common.Classes.AxLog.Logger(name, false); }

        public void DebugFormat(string format, params object[] args) => inner.Write("DEBUG", string.Format(format, args));
    }
}

namespace BRATAFEN.BL.Common.DB { /// <summary>Only imported by the project.</summary>
    internal static class NamespaceMarker { } }

namespace BRATAFEN.BL.Standard.Machines
{
    /// <summary>How an operator station runs several orders at once; stored as its integer.</summary>
    public enum MultipleOrderState
    {
        Single = 0,
        Multiple = 1
    }
}

namespace BRATAFEN.Data { /// <summary>Only imported by the project.</summary>
    internal static class NamespaceMarker { } }

namespace BRATAFEN.Data.LocalizationEntityType
{
    public enum TypesEnum
    {
        DowntTimeType = 1,
        DtTypeGroup = 2
    }
}
