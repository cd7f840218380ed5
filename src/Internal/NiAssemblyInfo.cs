using System;
using System.Runtime.CompilerServices;

namespace NationalInstruments.Internal
{
    internal static class NiAssemblyInfo
    {
        internal static readonly DateTime ExpireDate = new DateTime(2010, 5, 15);
        internal static readonly DateTime StartDate = new DateTime(2010, 1, 15);
        public const string Version = "1.0.1.49157";

        public static bool IsBetaExpired()
        {
            DateTime now = DateTime.Now;
            return now >= ExpireDate || now < StartDate;
        }
    }
}
