/*
 * Runs the plug-in against CameraServer instances on loopback and checks three things: the VCA
 * rules it builds from a camera's alarm list, the events it hands to RecordingCallBack, and when
 * its subscriptions are made and removed. Each test gets its own plug-in. StartCamera both starts
 * a camera and sends its address to that plug-in, before any channel is activated. Checks read the
 * camera's lines "METHOD PATH STATUS DETAIL"; for subscription requests DETAIL ends in
 * /subscription/N, with N counting from 1 on each camera. Dispose terminates the plug-in and stops
 * every camera that was started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Camera;
using VMSManagedDevices;
using Xunit;

namespace ZenroLin.Tests
{
   // The plug-in's jobs as the VMS joins them, against the camera stand-in on free ports.
   public class CameraTests : IDisposable
   {
      /// <summary>
      /// This text starts with '&lt;', so Input queues it unchanged, and the plug-in is expected to
      /// log its targetId, 7.
      /// </summary>
      private const string VfdItem = "<config version=\"1.7\"><smartType type=\"openAlramObj\">VFD</smartType>" +
         "<listInfo type=\"list\" count=\"1\"><item><targetId type=\"uint32\">7</targetId></item></listInfo></config>";

      private readonly RecordingCallBack _callback = new RecordingCallBack();
      private readonly IOnvifDevicePlugin _plugin;
      private readonly List<CameraServer> _cameras = new List<CameraServer>();

      public CameraTests()
      {
         _plugin = new ZenroLinFactory().CreateDevicePlugin(_callback);
         _plugin.SetModel(new Model());
      }

      public void Dispose()
      {
         _plugin.Terminate();
         _cameras.ForEach(camera => camera.Stop());
      }

      /// <summary>
      /// Overrides only WriteLine(string), the one writer call that CameraServer makes, and locks
      /// the same list that Snapshot and WaitFor lock.
      /// </summary>
      private class LineWriter : TextWriter
      {
         public readonly List<string> Lines = new List<string>();

         public override Encoding Encoding { get { return Encoding.UTF8; } }

         public override void WriteLine(string value)
         {
            lock (Lines)
            {
               Lines.Add(value);
            }
         }
      }

      // Starts a camera and points the plug-in at it, with the camera's own user and password unless others are given.
      private (CameraServer Camera, List<string> Output) StartCamera(string user, string password, string[] alarms, string pluginPassword = null)
      {
         var output = new LineWriter();
         int webPort = DeviceTests.GetFreePort();
         var camera = new CameraServer(webPort, DeviceTests.GetFreePort(), user, password, alarms, output);
         camera.Start();
         _cameras.Add(camera);
         // The plug-in is given only the web port. A null pluginPassword keeps the camera's
         // password, and any other password makes the camera answer 401 to every request.
         _plugin.SetDeviceConfig("camera", new NetworkConfig { Host = "127.0.0.1", Port = webPort, User = user, Password = pluginPassword ?? password }, new List<DigitalOutputConfig>(), null);
         return (camera, output.Lines);
      }

      // Waits for the camera to answer the plug-in's subscription with this number.
      private static void AssertSubscribed(List<string> output, int subscription)
      {
         Assert.True(RecordingCallBack.WaitFor(output, $"/subscription/{subscription}"), $"no subscription {subscription}");
      }

      [Fact]
      public void VcaRulesArePairsPerAlarmInstance()
      {
         // Three alarm instances make six rules, one for each state. An alarm with no ':ID' leaves
         // the ID field empty, hence motionAlarm::False.
         StartCamera("admin", "secret", new[] { "motionAlarm", "tripwireAlarm:1", "tripwireAlarm:2" });
         _plugin.ActivateChannel(1, true);

         var rules = _plugin.GetConfigurationData(1, ConfigurationFlags.VcaRuleDefinitions).VcaRuleDefs;

         Assert.Equal(6, rules.Count);
         Assert.Contains(rules, rule => rule.Id == "ZenroLin:tripwireAlarm:2:True" && rule.Title == "Plugin: \"Sterile area/line crossing\" #2 active");
         Assert.Contains(rules, rule => rule.Id == "ZenroLin:motionAlarm::False" && rule.Title == "Plugin: \"Motion detection\" inactive");
      }

      [Fact]
      public void VcaRulesNeedTheRightPassword()
      {
         StartCamera("admin", "secret", new[] { "tripwireAlarm:1" }, "wrong");
         _plugin.ActivateChannel(1, true);

         Assert.Empty(_plugin.GetConfigurationData(1, ConfigurationFlags.VcaRuleDefinitions).VcaRuleDefs);
         Assert.True(_callback.Logged("Unable to download VCA Rules"));
      }

      [Fact]
      public void AlarmsReachEveryActiveChannelAndTerminateUnsubscribes()
      {
         var camera = StartCamera("admin", "secret", new[] { "tripwireAlarm:1", "tripwireAlarm:2" });
         _plugin.ActivateChannel(1, true);
         _plugin.ActivateChannel(2, true);
         // The first subscription ends at its first pull: the configuration was set before the start.
         AssertSubscribed(camera.Output, 2);

         // Input queues each item for every subscription on the camera, and this alarm change
         // should reach both active channels under one rule ID.
         camera.Camera.Input("tripwireAlarm:2 true");
         camera.Camera.Input(VfdItem);
         // This starts with '<', so it is queued as it is, although it holds no element.
         camera.Camera.Input("<!-- nothing -->");

         Assert.True(_callback.Received("1 ZenroLin:tripwireAlarm:2:True"));
         Assert.True(_callback.Received("2 ZenroLin:tripwireAlarm:2:True"));
         Assert.True(_callback.Logged("Face detected: ID 7"));
         Assert.True(_callback.Logged("Empty alarm info item received"));

         _plugin.Terminate();
         Assert.True(_callback.Logged("Event monitor thread stopped"));
         // The snapshot is read only after the stop message has been logged, so the unsubscribe
         // must reach the camera before that message.
         Assert.Contains(RecordingCallBack.Snapshot(camera.Output), line => line.StartsWith("POST /SetUnSubscribe 200 ") && line.EndsWith("/subscription/2"));
      }

      [Fact]
      public void NewDeviceConfigMovesTheSubscription()
      {
         var first = StartCamera("admin", "secret", new[] { "tripwireAlarm:1" });
         _plugin.ActivateChannel(1, true);
         AssertSubscribed(first.Output, 2);

         // A new config with other credentials arrives while channel 1 stays active, and the
         // plug-in should subscribe to the second camera and unsubscribe from the first.
         var second = StartCamera("user", "password", new[] { "motionAlarm" });
         AssertSubscribed(second.Output, 1);
         second.Camera.Input("motionAlarm true");

         Assert.True(_callback.Received("1 ZenroLin:motionAlarm::True"));
         Assert.True(RecordingCallBack.WaitFor(first.Output, "POST /SetUnSubscribe 200 "));
      }

      [Fact]
      public void DeactivatingTheLastChannelStopsTheMonitor()
      {
         var camera = StartCamera("admin", "secret", new[] { "tripwireAlarm:1" });
         _plugin.ActivateChannel(1, true);
         _plugin.ActivateChannel(2, true);
         AssertSubscribed(camera.Output, 2);

         _plugin.ActivateChannel(2, false);
         // Taken right after the call, while channel 1 is still active.
         Assert.DoesNotContain(RecordingCallBack.Snapshot(camera.Output), line => line.StartsWith("POST /SetUnSubscribe") && line.EndsWith("/subscription/2"));

         _plugin.ActivateChannel(1, false);
         // This snapshot does not wait, so the unsubscribe is expected to be answered before
         // ActivateChannel returns; the camera logs each request before it answers it.
         Assert.Contains(RecordingCallBack.Snapshot(camera.Output), line => line.StartsWith("POST /SetUnSubscribe 200 ") && line.EndsWith("/subscription/2"));
         Assert.True(_callback.Logged("Event monitor thread stopped"));
      }

      [Fact]
      public void CameraWithoutCredentialsDeliversAlarms()
      {
         // An empty user makes the camera skip its Authorization check, and the plug-in gets empty
         // credentials as well.
         var camera = StartCamera("", "", new[] { "tripwireAlarm:1" });
         _plugin.ActivateChannel(1, true);
         AssertSubscribed(camera.Output, 2);

         camera.Camera.Input("tripwireAlarm:1 true");

         Assert.True(_callback.Received("1 ZenroLin:tripwireAlarm:1:True"));
      }
   }
}
