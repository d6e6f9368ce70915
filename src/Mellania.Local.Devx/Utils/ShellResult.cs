/*
 * Outcome of one shell run: a success flag plus output lines, which ToString joins into one text.
 */
using System.Collections.Generic;

namespace Mellania.Local.Devx
{
    internal class ShellResult
    {
        internal bool Success { get; set; }

        internal List<string> Output { get; set; }

        public override string ToString()
        {
            return $"Success={Success}. {string.Join(".  ", Output)}";
        }
    }
}
