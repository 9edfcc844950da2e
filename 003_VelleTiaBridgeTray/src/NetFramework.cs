using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace VelleTia.Bridge.Tray;

// The smallest net48 equivalents of what the tray uses from newer frameworks.

internal static class NetFrameworkExtensions
{
    extension(Environment)
    {
        /// <summary>The program's own file: under Mono the assembly, not the mono binary that runs it.</summary>
        public static string? ProcessPath => Application.ExecutablePath;
    }

    extension(ProcessStartInfo start)
    {
        /// <summary>Each argument added is quoted onto <see cref="ProcessStartInfo.Arguments"/>.</summary>
        public Collection<string> ArgumentList => new ArgumentAppender(start);
    }

    private sealed class ArgumentAppender(ProcessStartInfo start) : Collection<string>
    {
        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            start.Arguments += (start.Arguments.Length == 0 ? "" : " ") + Quote(item);
        }

        /// <summary>
        /// Quoted as Windows splits a command line (and Mono's shell-style split reads alike): backslashes
        /// before a quote or the end are doubled, a quote is escaped.
        /// </summary>
        private static string Quote(string item) =>
            item.Length > 0 && item.IndexOfAny([' ', '\t', '"']) < 0 ? item
                : "\"" + Regex.Replace(Regex.Replace(item, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
    }
}
