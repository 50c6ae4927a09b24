/*
 * Orders strings the way Windows Explorer does, comparing digit runs numerically, so "file2" sorts
 * before "file10". It wraps StrCmpLogicalW and also serves as an IComparer<string>.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Pilot.Xps.Domain.Windows
{
    public class NaturalComparer : IComparer<string>
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string psz1, string psz2);

        public static int Compare(string a, string b)
        {
            // Nulls are handled here before the native call: two nulls are equal, and a null sorts
            // before any string.
            if (a == null && b == null) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            return StrCmpLogicalW(a, b);
        }

        int IComparer<string>.Compare(string x, string y)
        {
            return Compare(x, y);
        }
    }
}
