using System;
using System.Reflection;

namespace Example
{
    // Does the host's part: loads the subassembly class by name and makes its four calls.
    internal class Program
    {
        private static void Main()
        {
            Type type = Assembly.Load("Subassembly").GetType("Subassembly.RStO12_Tafel_5_V2019_1", true);
            object subassembly = Activator.CreateInstance(type);
            foreach (string method in new string[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                type.GetMethod(method).Invoke(subassembly, null);
        }
    }
}
