/*
 * Runs a console host for a device plug-in and writes the plug-in's logs and events to the console
 * through the callback it is given. Main checks the arguments and creates the plug-in from its
 * factory. It then sets the model and network configuration, prints the services, and activates
 * each channel. It lists each channel's rule definitions, waits for Enter, then deactivates the
 * channels and terminates the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VMSManagedDevices;

namespace ZenroLin.Host
{
   // Does the VMS server's part: loads the plug-in through its factory and prints what it hands back.
   public class ConsoleCallBack : IOnvifPluginCallBack
   {
      public void Log(int ChannelId, Logging.LogLevel logLevel, Exception exception, string message)
      {
         // The exception's message is appended only when one is passed, giving a line such as
         // "Error [1] text: message".
         Console.WriteLine($"{logLevel} [{ChannelId}] {message}" + ((null != exception) ? $": {exception.Message}" : string.Empty));
      }

      public void ProcessEvents(int channelId, DeviceEvents deviceEvents)
      {
         foreach (var vcaEvent in deviceEvents.VcaEvents)
         {
            Console.WriteLine($"Event [{channelId}] {vcaEvent.Key}");
         }
      }
   }

   public static class Program
   {
      public static int Main(string[] args)
      {
         // With fewer than four arguments, the usage text goes to standard error and the exit code
         // is 1.
         if (4 > args.Length)
         {
            Console.Error.WriteLine("Usage: ZenroLinHost.exe HOST WEBPORT USER PASSWORD [CHANNEL...]");
            return 1;
         }

         // Arguments after the fourth become channel numbers, so "cam 80 user pw 2 3" gives {2,
         // 3}. With no extra arguments the channel defaults to 1. A non-numeric value makes
         // int.Parse throw.
         int[] channels = (4 < args.Length) ? args.Skip(4).Select(int.Parse).ToArray() : new[] { 1 };

         IOnvifDevicePlugin plugin = new ZenroLinFactory().CreateDevicePlugin(new ConsoleCallBack());
         plugin.SetModel(new Model());
         plugin.SetDeviceConfig("ZenroLin camera", new NetworkConfig { Host = args[0], Port = int.Parse(args[1]), User = args[2], Password = args[3] }, new List<DigitalOutputConfig>(), null);

         Services services = plugin.GetServices();
         Console.WriteLine($"Services: {services.ConfigurationFlags}, RTSP metadata subscription {services.RtspMetadataSubscription}");

         foreach (int channel in channels)
         {
            plugin.ActivateChannel(channel, true);
         }

         foreach (int channel in channels)
         {
            foreach (var rule in plugin.GetConfigurationData(channel, ConfigurationFlags.VcaRuleDefinitions).VcaRuleDefs)
            {
               Console.WriteLine($"Rule [{channel}] {rule.Id} {rule.Title}");
            }
         }

         // Blocks until Enter is pressed, while the channels are still active.
         Console.ReadLine();

         foreach (int channel in channels)
         {
            plugin.ActivateChannel(channel, false);
         }

         plugin.Terminate();
         return 0;
      }
   }
}
