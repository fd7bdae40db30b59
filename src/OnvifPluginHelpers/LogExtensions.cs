/*
 * Extension methods for logging through a plugin callback at a fixed level (Trace, Debug, Info,
 * Warning or Error) with a composite format string. Each level has two overloads. One passes -1 as
 * the channel id for messages not tied to a channel, and the other forwards the caller's channel
 * id. Every method returns without doing anything when the callback is null, so a caller whose
 * callback has been cleared can still log without checking.
 */
using System;
using VMSManagedDevices;

namespace OnvifPluginHelpers
{
   internal static class LogExtensions
   {
      /// <summary>
      /// The exception may be null for plain messages; it is passed to Log untouched alongside the
      /// formatted text.
      /// </summary>
      public static void Trace(this IOnvifPluginCallBack callback, Exception exception, string format, params object[] objects)
      {
         if (null != callback)
         {
            // string.Format runs only after the null check, so a missing callback costs no
            // formatting; a placeholder index beyond the length of objects throws FormatException
            // here rather than inside Log.
            callback.Log(ChannelId: -1, logLevel: Logging.LogLevel.Trace, exception: exception, string.Format(format: format, args: objects));
         }
      }

      /// <summary>
      /// Same as the overload above, but it keeps the caller's channelId so the host can attribute
      /// the message to one channel.
      /// </summary>
      public static void Trace(this IOnvifPluginCallBack callback, Exception exception, int channelId, string format, params object[] objects)
      {
         if (null != callback)
         {
            callback.Log(channelId, logLevel: Logging.LogLevel.Trace, exception: exception, string.Format(format: format, args: objects));
         }
      }

      public static void Debug(this IOnvifPluginCallBack callback, Exception exception, string format, params object[] objects)
      {
         if (null != callback)
         {
            callback.Log(ChannelId: -1, logLevel: Logging.LogLevel.Debug, exception: exception, string.Format(format: format, args: objects));
         }
      }

      public static void Debug(this IOnvifPluginCallBack callback, Exception exception, int channelId, string format, params object[] objects)
      {
         if (null != callback)
         {
            callback.Log(channelId, logLevel: Logging.LogLevel.Debug, exception: exception, string.Format(format: format, args: objects));
         }
      }

      public static void Info(this IOnvifPluginCallBack callback, Exception exception, string format, params object[] objects)
      {
         if (null != callback)
         {
            callback.Log(ChannelId: -1, logLevel: Logging.LogLevel.Info, exception: exception, string.Format(format: format, args: objects));
         }
      }

      public static void Info(this IOnvifPluginCallBack callback, Exception exception, int channelId, string format, params object[] objects)
      {
         if (null != callback)
         {
            callback.Log(channelId, logLevel: Logging.LogLevel.Info, exception: exception, string.Format(format: format, args: objects));
         }
      }

      /// <summary>
      /// EventMonitorBase uses this level for exceptions thrown by its worker, passing the
      /// exception object as the second argument.
      /// </summary>
      public static void Warning(this IOnvifPluginCallBack callback, Exception exception, string format, params object[] objects)
      {
         if (null != callback)
         {
            callback.Log(ChannelId: -1, logLevel: Logging.LogLevel.Warning, exception: exception, string.Format(format: format, args: objects));
         }
      }

      public static void Warning(this IOnvifPluginCallBack callback, Exception exception, int channelId, string format, params object[] objects)
      {
         if (null != callback)
         {
            callback.Log(channelId, logLevel: Logging.LogLevel.Warning, exception: exception, string.Format(format: format, args: objects));
         }
      }

      public static void Error(this IOnvifPluginCallBack callback, Exception exception, string format, params object[] objects)
      {
         if (null != callback)
         {
            callback.Log(ChannelId: -1, logLevel: Logging.LogLevel.Error, exception: exception, string.Format(format: format, args: objects));
         }
      }

      public static void Error(this IOnvifPluginCallBack callback, Exception exception, int channelId, string format, params object[] objects)
      {
         if (null != callback)
         {
            callback.Log(channelId, logLevel: Logging.LogLevel.Error, exception: exception, string.Format(format: format, args: objects));
         }
      }
   }
}
