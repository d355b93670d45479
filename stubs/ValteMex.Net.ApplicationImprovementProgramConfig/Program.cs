// Stand-in for the upload tool ValteMex.Net.ApplicationImprovementProgramConfig.exe, which is
// another program and not in this repository. The library starts it beside itself when a send is
// due; this stand-in uploads nothing. It appends the arguments it was started with, as one line
// separated by tabs, to ValteMex.Net.ApplicationImprovementProgramConfig.log beside itself.
using System;
using System.IO;
using System.Reflection;

namespace ValteMex.Net.ApplicationImprovementProgramConfig
{
    class Program
    {
        static void Main(string[] args)
        {
            string log = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".log");
            File.AppendAllText(log, string.Join("\t", args) + Environment.NewLine);
        }
    }
}
