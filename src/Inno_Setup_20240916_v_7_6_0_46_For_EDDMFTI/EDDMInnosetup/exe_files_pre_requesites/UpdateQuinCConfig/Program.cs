/*
 * Entry point: the merge runs only when a path is given and both that file and its ".bak" copy
 * exist; otherwise it exits without logging.
 */
using System.IO;
using System.Xml.Serialization;

namespace UpdateQuinCConfig
{
    class Program
    {
        static void Main(string[] args)
        {

            if (args.Length > 0 && File.Exists(args[0] + ".bak") && File.Exists(args[0]))
            {
                UpdateQuincConfigSimplified updateQuincConfigSimplified = new UpdateQuincConfigSimplified();
                updateQuincConfigSimplified.ProcessXML(args);
            }
         }
    }
}
