/*
 * Creates a new ZenroLinDevice on each call and passes it the host's callback.
 */
using VMSManagedDevices;

namespace ZenroLin
{
    public class ZenroLinFactory : IOnvifPluginFactory
    {
        public IOnvifDevicePlugin CreateDevicePlugin(IOnvifPluginCallBack callback)
        {
            return new ZenroLinDevice(callback);
        }
    }
}
