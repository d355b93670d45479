using System;
using System.IO;
using ValteMex.Net.ApplicationImprovementProgramLibrary;

namespace ValteMex.Net.ApplicationImprovementProgramExample
{
    /// <summary>
    /// Records a few events as a product would, then takes the log back as the upload tool does:
    /// a copy to read, and the copied bytes cleared from the log.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            StatStorage.Write("Example", StatStorage.CommonAppEvents.Start);
            StatStorage.Write("Example", "OpenedReport");
            StatStorage.Write("Example", "ReportRows", 42);

            string copy = StatStorage.CopyLogFile();
            if (string.IsNullOrEmpty(copy))
            {
                Console.WriteLine("Nothing was recorded; is Settings.CollectionEnabled off?");
                return;
            }

            Console.Write(File.ReadAllText(copy));
            StatStorage.ClearLogBytes(new FileInfo(copy).Length);
            File.Delete(copy);
        }
    }
}
