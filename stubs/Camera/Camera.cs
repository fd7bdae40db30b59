// A stand-in camera: no IP camera is here, so this small HTTP server on 127.0.0.1 answers the
// plug-in's requests (GetPortConfig, GetAlarmStatus, SetSubscribe, GetPullMessages and
// SetUnSubscribe) from the alarms and messages that it is given. It is not a camera's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Camera
{
   public class CameraServer
   {
      protected readonly object _lock = new object();
      protected readonly HttpListener _listener = new HttpListener();
      protected readonly int _longPollingPort;
      protected readonly string _user;
      protected readonly string _password;
      protected readonly TextWriter _output;
      protected readonly List<KeyValuePair<string, bool>> _alarms = new List<KeyValuePair<string, bool>>();
      protected readonly Dictionary<string, Queue<string>> _subscriptions = new Dictionary<string, Queue<string>>();
      protected int _subscriptionCounter;

      public CameraServer(int webPort, int longPollingPort, string user, string password, IEnumerable<string> alarms, TextWriter output)
      {
         _longPollingPort = longPollingPort;
         _user = user;
         _password = password;
         _output = TextWriter.Synchronized(output);
         _listener.Prefixes.Add($"http://127.0.0.1:{webPort}/");
         _listener.Prefixes.Add($"http://127.0.0.1:{longPollingPort}/");
         foreach (var alarm in alarms)
         {
            _alarms.Add(new KeyValuePair<string, bool>(alarm, false));
         }
      }

      public void Start()
      {
         _listener.Start();
         Task.Run(() =>
         {
            while (true)
            {
               HttpListenerContext context;
               try
               {
                  context = _listener.GetContext();
               }
               catch (Exception)
               {
                  return;
               }

               Task.Run(() => Answer(context));
            }
         });
      }

      public void Stop()
      {
         _listener.Close();
      }

      // "NAME[:ID] true|false" sets an alarm and queues its change; a line that starts with '<' is queued as an item as it is.
      public void Input(string line)
      {
         string item = line.Trim();
         if (!item.StartsWith("<"))
         {
            string[] words = item.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (2 != words.Length || !bool.TryParse(words[1], out bool value))
            {
               _output.WriteLine("Expected NAME[:ID] true|false, or an item's XML content");
               return;
            }

            lock (_lock)
            {
               int index = _alarms.FindIndex(alarm => alarm.Key == words[0]);
               if (0 > index)
               {
                  _alarms.Add(new KeyValuePair<string, bool>(words[0], value));
               }
               else
               {
                  _alarms[index] = new KeyValuePair<string, bool>(words[0], value);
               }
            }

            item = $"<alarmStatusInfo>{GetAlarmXml(words[0], value)}</alarmStatusInfo>";
         }

         lock (_lock)
         {
            foreach (var subscription in _subscriptions.Values)
            {
               subscription.Enqueue(item);
            }

            Monitor.PulseAll(_lock);
         }
      }

      protected void Answer(HttpListenerContext context)
      {
         var request = context.Request;
         string body = new StreamReader(request.InputStream).ReadToEnd();
         string method = $"{request.HttpMethod} {request.Url.AbsolutePath}";
         string detail = string.Empty;
         string content = null;
         int status = 200;

         try
         {
            if (!string.IsNullOrEmpty(_user) && request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password)))
            {
               status = 401;
               context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Camera\"");
            }
            else if (method == "GET /GetPortConfig")
            {
               content = $"<port><longPollingPort type=\"uint16\">{_longPollingPort}</longPollingPort><enablelongPollingHttp type=\"boolean\">true</enablelongPollingHttp></port>";
            }
            else if (method == "GET /GetAlarmStatus")
            {
               lock (_lock)
               {
                  content = $"<alarmStatusInfo>{string.Concat(_alarms.Select(alarm => GetAlarmXml(alarm.Key, alarm.Value)))}</alarmStatusInfo>";
               }
            }
            else if (method == "POST /SetSubscribe")
            {
               lock (_lock)
               {
                  detail = $"http://127.0.0.1:{_longPollingPort}/subscription/{++_subscriptionCounter}";
                  _subscriptions.Add(detail, new Queue<string>());
               }

               long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
               content = $"<serverAddress>{detail}</serverAddress><currentTime>{now}</currentTime><terminationTime>{now + 60}</terminationTime><timeout>60</timeout>";
            }
            else if (method == "POST /GetPullMessages")
            {
               var config = XElement.Parse(body);
               detail = GetValue(config, "serverAddress");
               var deadline = DateTime.UtcNow.AddSeconds(int.Parse(GetValue(config, "timeout")));
               var items = new List<string>();

               lock (_lock)
               {
                  if (!_subscriptions.TryGetValue(detail, out Queue<string> queue))
                  {
                     status = 404;
                  }
                  else
                  {
                     for (TimeSpan wait; 0 == queue.Count && TimeSpan.Zero < (wait = deadline - DateTime.UtcNow); )
                     {
                        Monitor.Wait(_lock, wait);
                     }

                     for (int limit = int.Parse(GetValue(config, "messageLimit")); 0 < queue.Count && items.Count < limit; )
                     {
                        items.Add($"<item>{queue.Dequeue()}</item>");
                     }
                  }
               }

               content = $"<alarmInfoList type=\"list\" count=\"{items.Count}\">{string.Concat(items)}</alarmInfoList>";
            }
            else if (method == "POST /SetUnSubscribe")
            {
               detail = GetValue(XElement.Parse(body), "serverAddress");
               lock (_lock)
               {
                  status = _subscriptions.Remove(detail) ? 200 : 404;
               }
            }
            else
            {
               status = 404;
            }
         }
         catch (Exception e)
         {
            status = 400;
            detail = e.Message;
         }

         _output.WriteLine($"{method} {status} {detail}".TrimEnd());

         string reply = (200 != status) ? string.Empty :
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><config version=\"1.7\" xmlns=\"http://www.ipc.com/ver10\"" +
            ((null != content) ? $">{content}</config>" : " status=\"success\"/>");
         byte[] data = Encoding.UTF8.GetBytes(reply);
         context.Response.StatusCode = status;
         context.Response.ContentType = "application/xml";
         context.Response.OutputStream.Write(data, 0, data.Length);
         context.Response.Close();
      }

      protected static string GetAlarmXml(string alarm, bool value)
      {
         string[] parts = alarm.Split(':');
         string id = (1 < parts.Length) ? $" id=\"{parts[1]}\"" : string.Empty;
         return $"<{parts[0]} type=\"boolean\"{id}>{(value ? "true" : "false")}</{parts[0]}>";
      }

      protected static string GetValue(XElement config, string name)
      {
         return config.Elements().First(element => element.Name.LocalName == name).Value;
      }
   }

   public static class Program
   {
      public static int Main(string[] args)
      {
         if (4 > args.Length)
         {
            Console.Error.WriteLine("Usage: Camera.exe WEBPORT LONGPOLLINGPORT USER PASSWORD ALARM[:ID]...");
            return 1;
         }

         var camera = new CameraServer(int.Parse(args[0]), int.Parse(args[1]), args[2], args[3], args.Skip(4), Console.Out);
         camera.Start();
         Console.WriteLine($"Camera on http://127.0.0.1:{args[0]}/ and http://127.0.0.1:{args[1]}/; type NAME[:ID] true|false");

         string line;
         while (null != (line = Console.ReadLine()))
         {
            camera.Input(line);
         }

         camera.Stop();
         return 0;
      }
   }
}
