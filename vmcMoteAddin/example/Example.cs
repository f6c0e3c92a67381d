using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;

namespace vmcMoteAddin
{
    /// <summary>
    /// Does Media Center's part: loads the add-in with the server's address "ip:port" given as
    /// the argument, launches it, and unloads it once the session has ended.
    /// </summary>
    class Example
    {
        static void Main(string[] args)
        {
            vmcAddin addin = new vmcAddin();
            Dictionary<string, object> entryPointInfo = new Dictionary<string, object>();
            entryPointInfo["context"] = args[0];
            addin.Initialize(new Dictionary<string, object>(), entryPointInfo);
            addin.Launch(new AddInHost());
            addin.Uninitialize();
        }
    }
}
