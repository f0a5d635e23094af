// Stand-in for the helper that hides Scheduler.cs's strings. It decodes nothing: it returns the
// number that it is given as invariant text, so the calls stay as they are and the program runs
// (the thread name is "7918", the POP3 folder path "8086", and so on).
using System.Globalization;

namespace l2vD8Fitdl8qSVEp19
{
    internal static class mEqmoE9UxRmX9ogcto
    {
        internal static string qZdWvqGMnV(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
