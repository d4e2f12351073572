// Stand-in for the shared library of the PBX's configuration data service (CDS), which can't be
// had here: the types that the program and the stand-in client library use, no more.
namespace SWConfigDataSharedLib
{
    using System;

    /// <summary>
    /// Days of the week as bits; bit 1 is not used.
    /// </summary>
    [Flags]
    public enum SDayOfWeek
    {
        Sunday = 2,
        Monday = 4,
        Tuesday = 8,
        Wednesday = 16,
        Thursday = 32,
        Friday = 64,
        Saturday = 128
    }
}

namespace SWConfigDataSharedLib.Base
{
    using System.Collections.Generic;

    public class SIntList : List<int>
    {
        public SIntList(int capacity)
            : base(capacity)
        {
        }
    }
}

namespace SWConfigDataSharedLib.Exceptions
{
    using System;

    /// <summary>
    /// An error that the server reports.
    /// </summary>
    public class SBaseException : Exception
    {
        public SBaseException(string messageSummary, Exception innerException)
            : base(messageSummary, innerException)
        {
        }

        public string MessageSummary
        {
            get { return this.Message; }
        }
    }

    /// <summary>
    /// The data changed on the server while the call ran.
    /// </summary>
    public class SDBConcurrencyException : SBaseException
    {
        public SDBConcurrencyException(string messageSummary)
            : base(messageSummary, null)
        {
        }
    }
}
