// Stand-in for the CAD host's ProxyDllTemplate.tpl; the host's runtime is not rebuilt.
// Each method prints its name with the filled placeholders, to show the call reached the helper.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        public void GetLogicalNames()
        {
            Print("GetLogicalNames");
        }

        public void GetInputParameters()
        {
            Print("GetInputParameters");
        }

        public void GetOutputParameters()
        {
            Print("GetOutputParameters");
        }

        public void Draw()
        {
            Print("Draw");
        }

        private static void Print(string method)
        {
            Console.WriteLine("%SubassemblyClassName_Proxy%." + method + " %XamlFileName_Proxy% %Version_Proxy%");
        }
    }
}
