using System;

namespace Zenvatra
{
    /// <summary>
    /// The switches given on the command line. A switch is its name after a '/' or a '-', and
    /// names compare without regard to case, so "/install", "-I" and "/?" all match.
    /// </summary>
    public class CommandLineArguments
    {
        private readonly string[] args;

        public CommandLineArguments(string[] args)
        {
            this.args = args ?? new string[0];
        }

        public bool ArgumentPassed(string name)
        {
            foreach (string arg in args)
            {
                if ((arg.StartsWith("/", StringComparison.Ordinal) || arg.StartsWith("-", StringComparison.Ordinal))
                    && String.Compare(arg.Substring(1), name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
