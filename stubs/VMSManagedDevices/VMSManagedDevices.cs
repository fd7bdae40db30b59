// A stand-in for the VMS server's SDK assembly (VMSManagedDevices), the program that loads
// this plug-in. It holds only the interfaces and data classes that src/ calls, written from
// those callers; the real assembly comes with the VMS server.
using System;
using System.Collections.Generic;

namespace VMSManagedDevices
{
   public interface IOnvifPluginFactory
   {
      IOnvifDevicePlugin CreateDevicePlugin(IOnvifPluginCallBack callback);
   }

   public interface IOnvifDevicePlugin
   {
      void ActivateChannel(int channelId, bool activate);
      void PushMetadata(int channelId, string data);
      ConfigurationData GetConfigurationData(int channelId, ConfigurationFlags flags);
      Services GetServices();
      void SetDeviceConfig(string deviceTitle, NetworkConfig config, List<DigitalOutputConfig> digitalOutputConfigList, string advancedConfig);
      void SetModel(Model model);
      void Terminate();
   }

   public interface IOnvifPluginCallBack
   {
      void Log(int ChannelId, Logging.LogLevel logLevel, Exception exception, string message);
      void ProcessEvents(int channelId, DeviceEvents deviceEvents);
   }

   [Flags]
   public enum ConfigurationFlags
   {
      VcaRuleDefinitions = 1,
   }

   public class ConfigurationData
   {
      public List<VcaRuleDef> VcaRuleDefs { get; set; }
   }

   public class Services
   {
      public ConfigurationFlags ConfigurationFlags { get; set; }
      public bool RtspMetadataSubscription { get; set; }
   }

   public class NetworkConfig
   {
      public string Host { get; set; }
      public int Port { get; set; }
      public bool SecureConnection { get; set; }
      public string User { get; set; }
      public string Password { get; set; }
   }

   public class DigitalOutputConfig
   {
   }

   public class Model
   {
   }

   public class VcaRuleDef
   {
      public string Id { get; set; }
      public string Title { get; set; }
   }

   public class DeviceEvents
   {
      public List<KeyValuePair<string, string>> VcaEvents { get; set; }
   }

   public class MotionInfo
   {
      public int Width { get; set; }
      public int Height { get; set; }
      public byte[] MotionData { get; set; }
   }

   public class DetectionRect
   {
      public double X { get; set; }
      public double Y { get; set; }
      public double Width { get; set; }
      public double Height { get; set; }
      public string Identifier { get; set; }
      public int ClassId { get; set; }
   }
}

namespace Logging
{
   public enum LogLevel
   {
      Trace,
      Debug,
      Info,
      Warning,
      Error,
   }
}
