/*
 * Checks the plug-in without a camera: the services it reports after SetModel, and the Trace value
 * it reads from the registry when started.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Microsoft.Win32;
using VMSManagedDevices;
using Xunit;

namespace ZenroLin.Tests
{
   public class DeviceTests
   {
      [Fact]
      public void SetModelCreatesTheMonitorAndServicesOfferVcaRules()
      {
         var callback = new RecordingCallBack();
         var plugin = new ZenroLinFactory().CreateDevicePlugin(callback);

         plugin.SetModel(new Model());
         var services = plugin.GetServices();

         Assert.True(callback.Logged("Event monitor has been created"));
         Assert.Equal(ConfigurationFlags.VcaRuleDefinitions, services.ConfigurationFlags);
         Assert.False(services.RtspMetadataSubscription);
      }

      [Fact]
      public void TraceSettingIsReadFromTheRegistry()
      {
         // Writes under HKEY_LOCAL_MACHINE, which needs write access there, and the finally block
         // removes the value even if an assertion fails.
         const string keyName = @"SOFTWARE\CYTETIX\LuxRiot\Server\ManagedDevices\Onvif\ZenroLin";
         try
         {
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
               key.SetValue("Trace", 1, RegistryValueKind.DWord);
            }
            Assert.True(StartPlugin().Logged("Tracing is ENABLED"));

            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
               key.DeleteValue("Trace");
            }
            Assert.True(StartPlugin().Logged("Tracing is DISABLED"));
         }
         finally
         {
            // The ?. covers a missing key, and false keeps DeleteValue from throwing when the
            // value is already gone.
            Registry.LocalMachine.OpenSubKey(keyName, true)?.DeleteValue("Trace", false);
         }
      }

      private static RecordingCallBack StartPlugin()
      {
         var callback = new RecordingCallBack();
         var plugin = new ZenroLinFactory().CreateDevicePlugin(callback);
         plugin.SetModel(new Model());
         // Nothing listens on this port and no user is set, so only the log lines are read.
         plugin.SetDeviceConfig("camera", new NetworkConfig { Host = "127.0.0.1", Port = GetFreePort() }, new List<DigitalOutputConfig>(), null);
         plugin.ActivateChannel(1, true);
         plugin.Terminate();
         return callback;
      }

      public static int GetFreePort()
      {
         // Port 0 makes the OS choose an unused port, and the listener is stopped again so the
         // caller can bind that port.
         var listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         int port = ((IPEndPoint)listener.LocalEndpoint).Port;
         listener.Stop();
         return port;
      }
   }
}
