/*
 * Runs one background thread that repeatedly calls an overridable worker to monitor device events,
 * shared by any number of channels through reference counting. The first Start stores the
 * callback, creates a cancellation source and launches the thread. Later Starts only add their
 * channel. Each Stop releases one reference, and the last one, or a forced stop, cancels the token
 * and joins the thread. Subclasses implement EventMonitorWorker and can use the blocking Download
 * and Upload helpers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VMSManagedDevices;

namespace OnvifPluginHelpers
{
   public class EventMonitorBase
   {
      protected readonly string _id;
      protected readonly object _lock = new object();
      protected readonly AutoResetEvent _configUpdatedEvent = new AutoResetEvent(false);
      protected IOnvifPluginCallBack _callback;
      protected CancellationTokenSource _cancellationTokenSource;
      protected Thread _thread;
      protected HashSet<int> _channels = new HashSet<int>();
      /// <summary>
      /// Count of Start calls not yet balanced by Stop; the thread exists from the first Start
      /// until this returns to 0 or a forced Stop.
      /// </summary>
      protected int _startCounter;
      protected IOnvifPluginCallBack Callback
      {
         get
         {
            lock (_lock)
            {
               return _callback;
            }
         }
      }

      public EventMonitorBase(string id)
      {
         lock (_lock)
         {
            _id = id;
         }
      }

      public virtual bool Start(int channelId, IOnvifPluginCallBack callback)
      {
         Thread thread = null;
         lock (_lock)
         {
            // Only the first Start initialises state; later calls just register their channel,
            // ignore their callback argument and return false.
            if (0 == _startCounter)
            {
               _channels.Clear();
               _callback = callback;
               _cancellationTokenSource = new CancellationTokenSource();
               // Created inside the lock but started only after the lock is released, and only by
               // the call that created it.
               _thread = thread = new Thread(() => EventMonitorThreadWorker(_cancellationTokenSource.Token));
            }

            _channels.Add(channelId);

            ++_startCounter;
         }

         thread?.Start();

         return null != thread;
      }

      /// <summary>
      /// Example: Start(1), Start(2), then Stop(1, false) leaves the counter at 1 and the thread
      /// running; Stop(2, false) drops it to 0, cancels and joins. A forced Stop clears every
      /// channel at once. Only the call that tears the thread down returns true.
      /// </summary>
      public virtual bool Stop(int channelId, bool forced, int timeout = -1)
      {
         Thread thread = null;
         lock (_lock)
         {
            if (forced)
            {
               _channels.Clear();
            }
            else
            {
               _channels.Remove(channelId);
            }

            if (0 < _startCounter)
            {
               if ((0 == --_startCounter) || forced)
               {
                  thread = _thread;
                  _thread = null;
                  _callback = null;
                  _cancellationTokenSource?.Cancel();
               }

               if (forced)
               {
                  _startCounter = 0;
               }
            }
         }

         /* Очень опасное место!
          * В плагин может быть два ливлиста и на обоих стоит свой наблюдатель.
          */
         if (null != thread)
         {
            // Joined outside the lock so that a worker which still needs the lock can finish. A
            // timeout of -1 waits without limit; on timeout, the exception is thrown after the
            // shared state has already been cleared.
            if (false == thread.Join(timeout))
            {
               throw new TimeoutException("Monitoring thread has timed out");
            }
         }

         return null != thread;
      }

      protected void EventMonitorThreadWorker(CancellationToken cancellationToken)
      {
         // The callback is copied once, so this thread keeps logging through it after Stop clears
         // the field.
         var callback = Callback;
         callback?.Trace(null, "Event monitor thread started");

         while (false == cancellationToken.IsCancellationRequested)
         {
            bool exceptionReceived = false;
            bool eventMonitorWorkerStatus = false;

            try
            {
               // A true result restarts the worker straight away; false or an exception leads to a
               // one-second pause before the next try.
               eventMonitorWorkerStatus = EventMonitorWorker(cancellationToken, callback);
            }
            catch (Exception e)
            {
               exceptionReceived = true;
               callback?.Warning(e, "Exception received in event monitor thread");
            }

            if (false == cancellationToken.IsCancellationRequested)
            {
               if (exceptionReceived || (false == eventMonitorWorkerStatus))
               {
                  try
                  {
                     // The wait returns early when cancellation is requested, so stopping does not
                     // wait out the full second; an exception here, for example from a disposed
                     // handle, ends the loop.
                     cancellationToken.WaitHandle.WaitOne(1000);
                  }
                  catch (Exception)
                  {
                     break;
                  }
               }
            }
         }

         callback?.Trace(null, "Event monitor thread stopped");
      }

      /// <summary>
      /// The base version returns false, so a monitor that does not override it calls it once a
      /// second until stopped.
      /// </summary>
      protected virtual bool EventMonitorWorker(CancellationToken cancellationToken, IOnvifPluginCallBack callback)
      {
         return false;
      }

      protected byte[] Download(string location, string user, string password, CancellationToken cancellationToken, int timeout)
      {
         return SendHttpRequest(location, user, password, methodType: "GET", null, cancellationToken, timeout);
      }

      protected byte[] Download(HttpClient httpClient, string location, CancellationToken cancellationToken, int timeout)
      {
         return SendHttpRequest(httpClient, location, methodType: "GET", null, cancellationToken, timeout);
      }

      protected byte[] Upload(string location, string user, string password, byte[] data, CancellationToken cancellationToken, int timeout)
      {
         return SendHttpRequest(location, user, password, methodType: "POST", data, cancellationToken, timeout);
      }

      protected byte[] Upload(string location, string user, string password, string data, CancellationToken cancellationToken, int timeout)
      {
         return SendHttpRequest(location, user, password, methodType: "POST", Encoding.UTF8.GetBytes(data), cancellationToken, timeout);
      }

      protected byte[] Upload(HttpClient httpClient, string location, byte[] data, CancellationToken cancellationToken, int timeout)
      {
         return SendHttpRequest(httpClient, location, methodType: "POST", data, cancellationToken, timeout);
      }

      protected byte[] SendHttpRequest(string location, string user, string password, string methodType, byte[] data, CancellationToken cancellationToken, int timeout)
      {
         var uriBuilder = new UriBuilder(location);
         uriBuilder.UserName = user;
         uriBuilder.Password = password;
         _ = uriBuilder.Uri;

         HttpClientHandler handler = null;

         // Credentials are attached only when a user or password is given; otherwise a plain
         // client is used.
         if (!string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(password))
         {
            handler = new HttpClientHandler { Credentials = new NetworkCredential(user, password) };
         }

         using (var httpClient = (null != handler) ? new HttpClient(handler) : new HttpClient())
         {
            return SendHttpRequest(httpClient, location, methodType, data, cancellationToken, timeout);
         }
      }

      /// <summary>
      /// Blocks the caller for up to timeout milliseconds twice, once for the response and once for
      /// the body. A cancelled token makes Wait throw OperationCanceledException. Only GET and POST
      /// are accepted.
      /// </summary>
      protected byte[] SendHttpRequest(HttpClient httpClient, string location, string methodType, byte[] data, CancellationToken cancellationToken, int timeout)
      {
         var uri = new Uri(location);
         Task<HttpResponseMessage> response = null;

         if (methodType == "GET")
         {
            response = httpClient.GetAsync(location);
         }
         else if (methodType == "POST")
         {
            response = httpClient.PostAsync(uri, new ByteArrayContent(data));
         }
         else
         {
            throw new InvalidOperationException($"HTTP method \"{methodType}\" is not supported");
         }

         if (!response.Wait(timeout, cancellationToken))
         {
            throw new TimeoutException("HTTP response task has timed out");
         }

         if (!response.IsCompleted)
         {
            throw new Exception("HTTP request task is not completed");
         }

         // A non-success status code throws HttpRequestException before the body is read.
         response.Result.EnsureSuccessStatusCode();

         Task<byte[]> result = response.Result.Content.ReadAsByteArrayAsync();

         if (!result.Wait(timeout, cancellationToken))
         {
            throw new TimeoutException("HTTP content task has timed out");
         }

         if (!result.IsCompleted)
         {
            throw new Exception("Request content task is not completed");
         }

         return result.Result;
      }

      /// <summary>
      /// Example: monitor id "cam" and rule "7" give "cam:7"; null or empty rule ids give null.
      /// </summary>
      protected string GetFullVcaRuleId(string ruleId)
      {
         if (string.IsNullOrEmpty(ruleId))
         {
            return null;
         }

         lock (_lock)
         {
            return $"{_id}:{ruleId}";
         }
      }

      /// <summary>
      /// Throws before the first Start; after a Stop it still returns the old, already cancelled
      /// token.
      /// </summary>
      protected CancellationToken GetCancellationToken()
      {
         lock (_lock)
         {
            if (null != _cancellationTokenSource)
            {
               return _cancellationTokenSource.Token;
            }
         }

         throw new InvalidOperationException("Cancellation token is null");
      }
   }
}
