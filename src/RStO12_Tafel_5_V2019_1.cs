/*
 * Compiles a proxy assembly from a template found next to the host executable, but only when
 * needed, then loads it and forwards four parameterless calls to one shared instance of its type
 * through reflection. The static constructor compiles only when the proxy DLL is absent or older
 * than the template, and otherwise reuses the existing DLL. It then loads the DLL, caches the four
 * method handles and creates the proxy instance that every instance of this class shares. Any
 * compile or load failure is thrown from the static constructor, and the type cannot be used after
 * that.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows.Forms;

namespace Subassembly
{
    internal class RStO12_Tafel_5_V2019_1
    {
        /// <summary>
        /// Shared by all instances, and stays null until InitializeMethods reaches its last step.
        /// </summary>
        private static Object _subassemblyProxy;
        private static MethodInfo _DrawMethod, _GetLogicalNamesMethod, _GetInputParametersMethod, _GetOutputParametersMethod;
    
        static RStO12_Tafel_5_V2019_1()
        {    
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            string executingDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The proxy DLL lives beside this assembly, while the template is looked up beside the
            // host executable.
            string proxyDllPath = Path.Combine(executingDir, "2af68d43ace5406f8162dd5d79b2496a_Proxy.dll");
        
            string appDir = Path.GetDirectoryName(Application.ExecutablePath);
            string tpl_file = Path.Combine(appDir, "ProxyDllTemplate.tpl");
            
            bool bRecreateProxyDll = false;
            if (!File.Exists(proxyDllPath))
                bRecreateProxyDll = true;
            else if (File.Exists(tpl_file))
            {
                DateTime dllLastWriteTime = File.GetLastWriteTime(proxyDllPath);
                DateTime tplLastWriteTime = File.GetLastWriteTime(tpl_file);
                // The comparison is strict, so a DLL written after the template or at the same
                // instant is kept, and a DLL written before the template's last edit is rebuilt.
                if (dllLastWriteTime < tplLastWriteTime)
                    bRecreateProxyDll = true;
            }
            else
            {
                // The ProxyDllTemplate.tpl doesn't exist, meaning we are running against the Release building of CMC. Then we just use the existing Proxy dll.
            }
        
            // If neither the DLL nor the template exists, reading the template throws and the
            // static constructor fails.
            if (bRecreateProxyDll)
            {
                //Get the c# codes;
                string code = File.ReadAllText(tpl_file);
                // Any placeholder that is missing from the template is left as it is, with no
                // error.
                code = code.Replace("%SubassemblyClassName_Proxy%", "RStO12_Tafel_5_V2019_1");
                code = code.Replace("%XamlFileName_Proxy%", "2af68d43ace5406f8162dd5d79b2496a");
                code = code.Replace("%Version_Proxy%", "13.0.613.0");
                
                string[] assembliesReferenced = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
                // The old DLL is deleted before compiling, so a failed compile leaves no DLL and
                // the next load tries to compile again.
                if (File.Exists(proxyDllPath))
                    File.Delete(proxyDllPath);
                CompileCodes(code, assembliesReferenced, proxyDllPath);
            }
            
            InitializeMethods(proxyDllPath);   
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {   
                Assembly pa = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw, and the catch below wraps that error.
                Type tp = pa.GetType("Autodesk.SubassemblyComposer.CivilRuntime.RStO12_Tafel_5_V2019_1", true);
            
                // A method name that is not found leaves its field null, and only the matching
                // forwarding call fails.
                _DrawMethod = tp.GetMethod("Draw");
                _GetLogicalNamesMethod = tp.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = tp.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = tp.GetMethod("GetOutputParameters");
            
                // Any failure here is thrown from the static constructor with its cause, as
                // compile errors are.
                _subassemblyProxy = Activator.CreateInstance(tp); 
            }
            catch (Exception e)
            {
                throw new System.ApplicationException("Failed to load the proxy DLL " + dllFile + "!", e);
            }        
        }
        
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information to be included in the output DLL.
            System.CodeDom.Compiler.CompilerParameters parameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;
            Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
            try
            {
                System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
                if (results.Errors.HasErrors)
                {
                    string message = "Failed to compile assembly from source!";
                    // Every compiler error is added to the message on its own line.
                    foreach (System.CodeDom.Compiler.CompilerError error in results.Errors)
                        message += Environment.NewLine + error.ToString();
                    throw new System.ApplicationException(message);
                }
            }
            finally
            {
                // Dispose runs whether the compile succeeded or threw.
                if (provider != null)
                    provider.Dispose();
            }
        }
    
        /// <summary>
        /// Each forwarding call invokes the method on the shared proxy with no arguments and
        /// discards any return value.
        /// </summary>
        public void Draw()
        {
            _DrawMethod.Invoke(_subassemblyProxy, null);   
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
