/*
 * Holds the command-line options parsed with the CommandLine library: -t/--type, -p/--pid and
 * -l/--logFolder, all optional.
 */
using CommandLine;
using IxneVia.Client.CommonUtils.Logging;
using static IxneVia.BL.Interfaces.Consts;

namespace LorreTo
{
    internal class BenchmarkingCommandLine
    {
        [Option('t', "type", Required = false)]
        public string type { get; set; }

        [Option('p', "pid", Required = false)]
        public int IxneviaPID { get; set; }

        [Option('l', "logFolder", Required = false)]
        public string LogFolder { get; set; }
    }
}
