using System;
using System.Collections.Specialized;

namespace RSG.Base
{
    /// <summary>
    /// Parses "-name value" arguments; a bare "-name" is "true".
    /// </summary>
    public class CommandLineParser
    {
        /// <summary>
        /// The arguments by name, in any case; null for an absent name.
        /// </summary>
        public StringDictionary Parameters;

        /// <summary>
        /// Constructor.  Parses the arguments.
        /// </summary>
        /// <param name="args">The program's arguments.</param>
        public CommandLineParser(String[] args)
        {
            Parameters = new StringDictionary();
            for (Int32 i = 0; i < args.Length; ++i)
            {
                if (!args[i].StartsWith("-") || args[i].Length < 2)
                    continue;
                if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                    Parameters[args[i].Substring(1)] = args[++i];
                else
                    Parameters[args[i].Substring(1)] = "true";
            }
        }
    }
}
