// Stand-in for Windows Media Center's Microsoft.MediaCenter.dll, which does not run here: only the
// interfaces the add-in implements and an empty AddInHost.
using System.Collections.Generic;

namespace Microsoft.MediaCenter.Hosting
{
    public interface IAddInModule
    {
        void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public class AddInHost
    {
    }
}
