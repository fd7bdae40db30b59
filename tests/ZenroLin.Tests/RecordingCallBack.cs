using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using VMSManagedDevices;

namespace ZenroLin.Tests
{
   // The VMS's part in the tests: records what the plug-in logs and the VCA events that it hands on.
   public class RecordingCallBack : IOnvifPluginCallBack
   {
      private readonly List<string> _logs = new List<string>();
      private readonly List<string> _events = new List<string>();

      public void Log(int ChannelId, Logging.LogLevel logLevel, Exception exception, string message)
      {
         lock (_logs)
         {
            // The exception's type name is appended so tests can match it by substring.
            _logs.Add(message + ((null != exception) ? ": " + exception.GetType().Name : string.Empty));
         }
      }

      public void ProcessEvents(int channelId, DeviceEvents deviceEvents)
      {
         lock (_events)
         {
            // One line per event, as "channel ruleId", the form Received looks for.
            _events.AddRange(deviceEvents.VcaEvents.Select(vcaEvent => $"{channelId} {vcaEvent.Key}"));
         }
      }

      public bool Logged(string text)
      {
         return WaitFor(_logs, text);
      }

      public bool Received(string channelAndRuleId)
      {
         return WaitFor(_events, channelAndRuleId);
      }

      // A copy of the lines, taken under their lock while other threads may still add to them.
      public static string[] Snapshot(List<string> lines)
      {
         lock (lines)
         {
            return lines.ToArray();
         }
      }

      // Waits up to ten seconds for a line that contains the text.
      public static bool WaitFor(List<string> lines, string text)
      {
         // Polls every 50 ms, with the lock released while sleeping so writers can add. It locks
         // the list itself, as the writers do.
         for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; Thread.Sleep(50))
         {
            lock (lines)
            {
               if (lines.Any(line => line.Contains(text)))
               {
                  return true;
               }
            }
         }

         return false;
      }
   }
}
