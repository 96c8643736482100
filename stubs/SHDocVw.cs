// Stand-in for the Windows shell's COM interop (SHDocVw), which these machines lack:
// the shell's open windows are kept in a static list.
using System.Collections;
using System.Collections.Generic;

namespace SHDocVw
{
    public class ShellWindows : IEnumerable
    {
        public static readonly List<InternetExplorer> Windows = new List<InternetExplorer>();

        // a copy, since Quit takes windows out of the list while the caller enumerates
        public IEnumerator GetEnumerator() => Windows.ToArray().GetEnumerator();
    }

    public class InternetExplorer
    {
        public string FullName { get; set; }
        public string LocationURL { get; set; }

        public void Quit() => ShellWindows.Windows.Remove(this);
    }
}
