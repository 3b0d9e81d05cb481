/*
 * Holds one dictionary record: a word, its code string, and an integer weight.
 */
using System.IO.Pipes;

namespace CalnoZa
{
    public sealed class DictEntry
    {
        public string Word { get; set; }
        public string Code { get; set; }
        public int    Weight { get; set; }
    }
}
