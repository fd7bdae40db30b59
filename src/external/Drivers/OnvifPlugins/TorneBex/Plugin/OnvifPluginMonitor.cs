/*
 * Watches a camera for analytics alarms over an HTTP long-polling channel and turns reported alarm
 * status changes into VCA rule events for the host. UpdateConfig stores the connection settings
 * and sets the config-updated event. The worker then copies those settings, reads the device's
 * port configuration and alarm status, and builds the map of available alarms. It subscribes to
 * the matching detectors and pulls messages until the settings change or cancellation is
 * requested, then unsubscribes. Alarm status entries become rule IDs of the form
 * name:instance:value, the same IDs that GetVcaRuleDefinitions publishes as active and inactive
 * rules. The settings, the long-polling port and scheme, the alarm map and the cached pull request
 * are shared and read or written under the inherited lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml;
using System.Xml.Serialization;

using VMSManagedDevices;

using OnvifPluginHelpers;
using ZenroLin.Data;

namespace ZenroLin
{
	/// <summary>
	/// Event monitor for one device; the lock, channel set, config-updated event, callback and the
	/// Upload and Download calls it uses come from EventMonitorBase.
	/// </summary>
	public class ZenroLinMonitor : EventMonitorBase
	{
		#region -- Inner types --
		/// <summary>
		/// One known detector: the detector type and subscribe relation sent when subscribing, the
		/// element name under which the device reports its alarm status, and a display title used
		/// in rule titles and logs.
		/// </summary>
		protected class AlarmDesc
		{
			public string	DetectorType		{ get; set; }
			public string	SubscribeType		{ get; set; }
			public string	AlarmName			{ get; set; }
			public string	AlarmTitle			{ get; set; }
		}

		/// <summary>
		/// An alarm found in the device's alarm status, with the positive Ids of its entries as
		/// strings; Instances stays null when no positive Id was seen.
		/// </summary>
		protected class AvailableAlarmDesc
		{
			public AlarmDesc		Desc		{ get; set; }
			public List<string>		Instances	{ get; set; }
		}

		/// <summary>
		/// The last serialized pull request body together with the three values it was built from,
		/// so GetPullMessages can reuse the bytes while none of them change.
		/// </summary>
		protected class CachedPullMessageRequestData
		{
			public string									ServerAddress					{ get; set; }
			public uint										Timeout							{ get; set; }
			public uint										MessageLimit					{ get; set; }
			public byte[]									Data							{ get; set; }
		}
		#endregion

		#region -- Data --
		/// <summary>
		/// Current connection settings, replaced whole by UpdateConfig and read only through
		/// GetDriverConfigDataCopy, so a session works on a private copy that later updates do not
		/// touch.
		/// </summary>
		protected DriverConfigData							_driverConfigData				= null;
		/// <summary>
		/// Long-polling port and scheme, refreshed from the device's port configuration at the
		/// start of each worker session; until then they are 8080 and HTTP.
		/// </summary>
		protected ushort									 _longPollingPort				= 8080;
		protected bool										 _longPollingHttp				= true;
		/// <summary>
		/// Tracing level, read from the registry on each UpdateConfig call; Start treats any value
		/// above zero as enabled.
		/// </summary>
		protected int										_trace							= 0;
		/// <summary>
		/// Kept across sessions; only GetPullMessages reads or writes it, and always under the
		/// lock.
		/// </summary>
		protected CachedPullMessageRequestData				_cachedPullMessageRequest		= null;
		/// <summary>
		/// Alarms the device reported the last time its status was read. It is null until the first
		/// successful read, and while it is null CreateSubscribeDataItemList falls back to every
		/// known detector and FindAlarmTitle returns null.
		/// </summary>
		protected Dictionary<string, AvailableAlarmDesc>	_availableAlarmMap				= null;

		/// <summary>
		/// Known detectors. Lookups by alarm name stop at the first match, so for the name shared
		/// by the VEHICE and VEHICLE entries the earlier entry wins. Entries with an empty
		/// AlarmName never match a status element; they are subscribed to separately whenever the
		/// alarm map exists.
		/// </summary>
		protected readonly AlarmDesc[]											KNOWN_DETECTOR_DESC_ARRAY	= new AlarmDesc[]
		{
			new AlarmDesc(){ DetectorType = "MOTION",		SubscribeType = "ALARM",			AlarmTitle = "Motion detection",				AlarmName = "motionAlarm" },
			new AlarmDesc(){ DetectorType = "SENSOR",		SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Sensor alarm",					AlarmName = "perimeterAlarm" },
			new AlarmDesc(){ DetectorType = "PEA",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Sterile area/line crossing",		AlarmName = "tripwireAlarm" },
			new AlarmDesc(){ DetectorType = "AVD",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Tampering (scene change)",		AlarmName = "sceneChange" },
			new AlarmDesc(){ DetectorType = "AVD",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Tampering (video blur)",			AlarmName = "clarityAbnormal" },
			new AlarmDesc(){ DetectorType = "AVD",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Tampering (video cast)",			AlarmName = "colorAbnormal" },
			new AlarmDesc(){ DetectorType = "OSC",			SubscribeType = "ALARM",			AlarmTitle = "Item monitoring (missing/left)",	AlarmName = "oscAlarm" },
			new AlarmDesc(){ DetectorType = "CPC",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "People counting",					AlarmName = "cpcAlarm" },
			new AlarmDesc(){ DetectorType = "CDD",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Crowd density detection",			AlarmName = "cddAlarm" },
			new AlarmDesc(){ DetectorType = "IPD",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "People intrusion",				AlarmName = "ipdAlarm" },
			new AlarmDesc(){ DetectorType = "VFD",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Face detection",					AlarmName = "vfdAlarm" },
			new AlarmDesc(){ DetectorType = "VFD_MATCH",	SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Face recognition",				AlarmName = "vfdMatchAlarm" },
			new AlarmDesc(){ DetectorType = "VEHICE",		SubscribeType = "ALARM_FEATURE",	AlarmTitle = "LRR",								AlarmName = "vehiceAlarm" },
			new AlarmDesc(){ DetectorType = "VEHICLE",		SubscribeType = "ALARM_FEATURE",	AlarmTitle = "LPR",								AlarmName = "vehiceAlarm" },
			new AlarmDesc(){ DetectorType = "AOIENTRY",		SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Area entry",						AlarmName = "aoiEntryAlarm" },
			new AlarmDesc(){ DetectorType = "AOILEAVE",		SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Area exit",						AlarmName = "aoiLeaveAlarm" },
			new AlarmDesc(){ DetectorType = "PASSLINECOUNT",SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Object counting by line",			AlarmName = "passlineAlarm" },
			new AlarmDesc(){ DetectorType = "TRAFFIC",		SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Object counting by area",			AlarmName = "trafficAlarm" },
			new AlarmDesc(){ DetectorType = "FALLING",		SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Falling",							AlarmName = "" },
			new AlarmDesc(){ DetectorType = "EA",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "EA",								AlarmName = "" },
			new AlarmDesc(){ DetectorType = "VSD",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Video metadata",					AlarmName = "" },
			new AlarmDesc(){ DetectorType = "PVD",			SubscribeType = "ALARM",			AlarmTitle = "Illegal parking detection",		AlarmName = "pvdAlarm" },
			new AlarmDesc(){ DetectorType = "LOITER",		SubscribeType = "ALARM_FEATURE",	AlarmTitle = "Loitering",						AlarmName = "loiteringAlarm" },
			new AlarmDesc(){ DetectorType = "ASD",			SubscribeType = "ALARM",			AlarmTitle = "Audio detection",					AlarmName = "asdAlarm" },
			new AlarmDesc(){ DetectorType = "SMD",			SubscribeType = "ALARM_FEATURE",	AlarmTitle = "SMD",								AlarmName = "" },
		};
		#endregion

		#region -- Properties --
		/// <summary>
		/// These getters read under the lock because UpdateConfig and the worker write the same
		/// fields under that lock.
		/// </summary>
		protected int Trace
		{
			get { lock (_lock) return _trace; }
		}

		protected UInt16 LongPollingPort
		{
			get { lock (_lock) return _longPollingPort; }
		}

		protected bool LongPollingHttp
		{
			get { lock (_lock) return _longPollingHttp; }
		}
		#endregion

		#region -- Interface --
		public ZenroLinMonitor(string id)
			: base(id)
		{
		}

		/// <summary>
		/// Builds the rules the host can bind to. It reads the alarm status live from the device
		/// and adds an active and an inactive rule for each available alarm, once per instance, or
		/// once without an instance when none were reported. Any failure is logged, the rules
		/// collected so far are still returned, and the stored alarm map is left unchanged.
		/// </summary>
		public List<VcaRuleDef> GetVcaRuleDefinitions()
		{
			List<VcaRuleDef>	vcaRuleList		= new List<VcaRuleDef>();

			try
			{
				// Works on a copy so the device request runs outside the lock; with no
				// configuration stored, the result is an empty list.
				DriverConfigData	driverConfigData		= GetDriverConfigDataCopy(false);
				if (driverConfigData != null)
				{
					AlarmStatusResponseData					alarmStatus				= GetAlarmStatus(driverConfigData, GetCancellationToken());
					Dictionary<string, AvailableAlarmDesc>	availableAlarmMap		= CreateAvailableAlarmMap(alarmStatus);

					TraceAvailableAlarmMap(availableAlarmMap, Callback);

					foreach (var alarm in availableAlarmMap)
					{
						if ((null != alarm.Value) && (null != alarm.Value.Desc))
						{
							var				desc		= alarm.Value.Desc;
							var				instances	= alarm.Value.Instances;

							if ((null == instances) || (0 == instances.Count))
							{
								AddVcaRuleDef(desc.AlarmName, null, desc.AlarmTitle, vcaRuleList);
							}
							else
							{
								foreach (var instance in instances)
								{
									AddVcaRuleDef(desc.AlarmName, instance, desc.AlarmTitle, vcaRuleList);
								}
							}
						}
					}

					// Stored only after every rule was built, so the next Subscribe or Unsubscribe
					// picks detectors from this fresh map.
					lock (_lock)
					{
						_availableAlarmMap		= availableAlarmMap;
					}
				}
			}
			catch (Exception e)
			{
				Callback?.Warning(e, "Unable to download VCA Rules");
			}

			foreach (var vcaRule in vcaRuleList)
			{
				if (vcaRule != null)
				{
					Callback?.Debug(null, "VCA Rule \"{0}\" has been added, ID \"{1}\"", vcaRule.Title, vcaRule.Id);
				}
			}

			return vcaRuleList;
		}

		/// <summary>
		/// Adds a pair of rules whose IDs end in the text of true and false, matching the IDs
		/// ProcessAlarmStatus builds when an alarm value converts to the same text. Example: title
		/// Motion detection without an instance gives the prefix Plugin: "Motion detection"
		/// followed by active or inactive; with instance 2 the prefix becomes Plugin: "Motion
		/// detection" #2.
		/// </summary>
		protected void AddVcaRuleDef(string alarmName, string alarmInstance, string alarmTitle, List<VcaRuleDef> vcaRuleList)
		{
			if (vcaRuleList != null)
			{
				string		alarmPrefix		= null;

				if (string.IsNullOrEmpty(alarmInstance))
				{
					alarmPrefix = string.Format("Plugin: \"{0}\" ", alarmTitle);
				}
				else
				{
					alarmPrefix = string.Format("Plugin: \"{0}\" #{1} ", alarmTitle, alarmInstance);
				}

				vcaRuleList.Add(new VcaRuleDef()
				{
					Id = GetFullVcaRuleId(GetVcaRuleId(alarmName, alarmInstance, Convert.ToString(true))),
					Title = alarmPrefix + "active",
				});

				vcaRuleList.Add(new VcaRuleDef()
				{
					Id = GetFullVcaRuleId(GetVcaRuleId(alarmName, alarmInstance, Convert.ToString(false))),
					Title = alarmPrefix + "inactive",
				});
			}
		}

		/// <summary>
		/// Builds fresh settings from the network config, left empty when it is null, and swaps
		/// them in only when they differ from the current ones. It then sets the config-updated
		/// event so a running pull loop stops at its next check. The Trace value is reloaded on
		/// every call whether or not the settings changed. Returns true only when the settings were
		/// replaced.
		/// </summary>
		public bool UpdateConfig(string deviceTitle, NetworkConfig networkConfig, string advancedConfig)
		{
			DriverConfigData		driverConfigData		= new DriverConfigData();

			if (networkConfig != null)
			{
				driverConfigData.Host						= networkConfig.Host;
				driverConfigData.WebPort					= networkConfig.Port;
				driverConfigData.Secure						= networkConfig.SecureConnection;
				driverConfigData.Username					= networkConfig.User;
				driverConfigData.Password					= networkConfig.Password;
			}

			bool	eventUpdated	= false;

			lock (_lock)
			{
				if (!driverConfigData.AreEqual(_driverConfigData))
				{
					_driverConfigData = driverConfigData;

					_configUpdatedEvent?.Set();

					eventUpdated = true;
				}

				_trace = RegistryHelper.ReadValue<int>(_id, "Trace", 0);
			}

			return eventUpdated;
		}

		/// <summary>
		/// Reports the tracing state only after the base start succeeded.
		/// </summary>
		public override bool Start(int channelId, IOnvifPluginCallBack callback)
		{
			bool	started = base.Start(channelId, callback);
			if (started)
			{
				callback?.Debug(null, "Tracing is {0}", (0 < Trace) ? "ENABLED" : "DISABLED");
			}

			return started;
		}
		#endregion

		#region -- Implementation --
		/// <summary>
		/// One monitoring session, where the order matters. The port config sets the long-polling
		/// port and scheme used by every later request, and the alarm map must be stored before
		/// Subscribe because the subscribe list is built from it. Returns false only when no
		/// configuration exists; device errors propagate as exceptions.
		/// </summary>
		protected override bool EventMonitorWorker(System.Threading.CancellationToken cancellationToken, IOnvifPluginCallBack callback)
		{
			DriverConfigData	driverConfigData	= this.GetDriverConfigDataCopy(false);
			if (driverConfigData != null)
			{
				HttpClientHandler	httpClientHandler	= null;

				PortConfigData		portConfig			= this.GetPortConfig(driverConfigData, cancellationToken);
				lock (_lock)
				{
					// A secure device connection always forces HTTPS for long polling; otherwise
					// the device's flag decides, defaulting to HTTP. Example: Secure false and no
					// port data give HTTP on port 8080.
					_longPollingPort	= portConfig?.Port?.LongPollingPort?.Value ?? 8080;
					_longPollingHttp	= !driverConfigData.Secure && (portConfig?.Port?.EnableLongPollingHttp?.Value ?? true);
				}
				callback?.Trace(null, "Long polling port {0} ({1})", LongPollingPort, LongPollingHttp ? "HTTP" : "HTTPS");

				// Refreshed every session so the subscribe list reflects the alarms the device
				// reports now.
				Dictionary<string, AvailableAlarmDesc>	availableAlarmMap		= CreateAvailableAlarmMap(GetAlarmStatus(driverConfigData, cancellationToken));
				TraceAvailableAlarmMap(availableAlarmMap, callback);
				lock (_lock)
				{
					_availableAlarmMap	= availableAlarmMap;
				}

				// Credentials go on the handler only when a user name or a password is set.
				if (!string.IsNullOrEmpty(driverConfigData.Username) || !string.IsNullOrEmpty(driverConfigData.Password))
				{
					httpClientHandler = new HttpClientHandler()
					{
						Credentials = new System.Net.NetworkCredential(driverConfigData.Username, driverConfigData.Password)
					};
				}

				using (var httpClient = (null != httpClientHandler) ? new HttpClient(httpClientHandler) : new HttpClient())
				{
					// The Basic header is always set on the client: the user name and password are
					// joined by a colon, taken as ASCII bytes and Base64 encoded.
					callback?.Trace(null, "Forcing BASIC auth for long polling requests");
					httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
						"Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(driverConfigData.Username + ":" + driverConfigData.Password)));

					var subscribeData = Subscribe(driverConfigData, httpClient, cancellationToken);
					if (subscribeData != null)
					{
						try
						{
							callback?.Debug(null, "Subscription to real-time data has been created; address {0}", subscribeData.ServerAddress);

							this.ProcessPullMessages(driverConfigData, httpClient, subscribeData, callback, cancellationToken);
						}
						catch (Exception e)
						{
							callback?.Warning(e, "Failed to pull messages from the device");

							throw;
						}
						finally
						{
							// Runs even when pulling failed. After cancellation a non-cancelled
							// token is used so the unsubscribe request is still sent.
							var unsubscribeData = Unsubscribe(driverConfigData, httpClient, subscribeData, cancellationToken.IsCancellationRequested ? CancellationToken.None : cancellationToken);
							if (unsubscribeData != null)
							{
								callback?.Debug(null, "Subscription to real-time data has been destroyed; address {0}", subscribeData.ServerAddress);
							}
							else
							{
								callback?.Warning(null, "Unable to un-subscribe to real-time data; address {0}", subscribeData.ServerAddress);
							}
						}
					}
					else
					{
						callback?.Warning(null, "Unable to subscribe to real-time data");
					}
				}
			}

			return (driverConfigData != null);
		}

		/// <summary>
		/// Pulls messages in a loop, sending a timeout value of 1 and a limit of 10 messages per
		/// request. Each batch becomes at most one DeviceEvents object, which is sent to every
		/// channel that was active when the loop began. After each request the config-updated event
		/// and the cancellation handle are checked without waiting, and either one ends the loop.
		/// The loop has no delay of its own, so its pace is set by how long each pull request
		/// takes.
		/// </summary>
		protected void ProcessPullMessages(DriverConfigData driverConfigData, HttpClient httpClient, SubscribeResponseData subscribeData, IOnvifPluginCallBack callback, CancellationToken cancellationToken)
		{
			if (driverConfigData == null)
			{
				throw new InvalidOperationException("Driver config data is null");
			}

			if (httpClient == null)
			{
				throw new InvalidOperationException("HTTP client is null");
			}

			// Snapshot of the channel set, taken once; channels added or removed later are not
			// seen until the next session. It stays null when there are no channels, and then
			// events are built but sent nowhere.
			int[]		activeChannelIdArray		= null;
			lock (_lock)
			{
				if (0 < this._channels.Count)
				{
					activeChannelIdArray			= new int[_channels.Count];
					_channels.CopyTo(activeChannelIdArray);
				}
			}

			// Index 0 is the config event and index 1 the cancellation handle; the result checks
			// below rely on this order.
			var		waitHandleArray		= new System.Threading.WaitHandle[] { this._configUpdatedEvent, cancellationToken.WaitHandle };

			uint	timeout				= 1;
			uint	messageLimit		= 10;

			while (true)
			{
				// A null response or an empty list skips straight to the handle check.
				var		pullMessagesResponse		= GetPullMessages(driverConfigData, httpClient, subscribeData, timeout, messageLimit, cancellationToken);
				if ((null != pullMessagesResponse) && (0 < pullMessagesResponse.AlarmInfoList.Count))
				{
					uint					receivedCount		= 0;
					DeviceEvents			deviceEvents		= null;

					// Items with neither alarm data nor alarm status are skipped with a warning
					// and not counted.
					foreach (var alarmInfoListItem in pullMessagesResponse.AlarmInfoList.Items)
					{
						if ((alarmInfoListItem == null) || ((null == alarmInfoListItem.AlarmData) && (null == alarmInfoListItem.AlarmStatus)))
						{
							callback?.Warning(null, "Empty alarm info item received");

							continue;
						}

						if (ProcessAlarmInfoItem(alarmInfoListItem, callback, ref deviceEvents))
						{
							++receivedCount;
						}
					}

					// Only a mismatch is traced; for example, 3 messages with 1 handled log 3
					// received and 1 processed.
					if (receivedCount != pullMessagesResponse.AlarmInfoList.Count)
					{
						callback?.Trace(null, "{0} message(s) received, {1} processed", pullMessagesResponse.AlarmInfoList.Count, receivedCount);
					}

					// Only ProcessAlarmStatus creates deviceEvents, so a batch with only data
					// items sends nothing to the host.
					if (null != deviceEvents)
					{
						if (null != callback)
						{
							for (int i = 0, n = ((null != activeChannelIdArray) ? activeChannelIdArray.Length : 0); i < n; ++i)
							{
								callback.ProcessEvents(activeChannelIdArray[i], deviceEvents);
							}
						}
					}
				}

				// A zero timeout makes this a non-blocking check; WaitTimeout means neither handle
				// is set, and the loop pulls again.
				int		waitResult	= System.Threading.WaitHandle.WaitAny(waitHandleArray, 0);
				if (waitResult == 0)
				{
					callback?.Debug(null, "Configuration has been updated");

					break;
				}
				else if (1 == waitResult)
				{
					break;
				}
				else if (System.Threading.WaitHandle.WaitTimeout != waitResult)
				{
					callback?.Warning(null, "Un-handled wait result {0}", waitResult);
				}
			}
		}

		/// <summary>
		/// An item can carry both parts. Both are processed, and the item counts as handled if
		/// either part was.
		/// </summary>
		protected bool ProcessAlarmInfoItem(AlarmInfoListItemData alarmInfoListItem, IOnvifPluginCallBack callback, ref DeviceEvents deviceEvents)
		{
			if (alarmInfoListItem == null)
			{
				return false;
			}

			bool		handled		= false;

			if (null != alarmInfoListItem.AlarmData)
			{
				handled |= ProcessAlarmData(alarmInfoListItem.AlarmData, callback, ref deviceEvents);
			}

			if (null != alarmInfoListItem.AlarmStatus)
			{
				handled |= ProcessAlarmStatus(alarmInfoListItem.AlarmStatus, callback, ref deviceEvents);
			}

			return handled;
		}

		/// <summary>
		/// Dispatches on the detector type: VSD, MOTION and VFD have handlers, while any other type
		/// is only traced and reported as not handled.
		/// </summary>
		protected bool ProcessAlarmData(AlarmInfoData alarmData, IOnvifPluginCallBack callback, ref DeviceEvents deviceEvents)
		{
			if (alarmData == null)
			{
				return false;
			}

			bool		handled		= false;

			if ((alarmData.SmartType != null) && (alarmData.SmartType.Value != null))
			{
				if (alarmData.SmartType.Value == "VSD")
				{
					handled = this.ProcessAlarmVsdData(alarmData.Vsd, callback, ref deviceEvents);
				}
				else if (alarmData.SmartType.Value == "MOTION")
				{
					handled = this.ProcessAlarmMotionData(alarmData, callback, ref deviceEvents);
				}
				else if (alarmData.SmartType.Value == "VFD")
				{
					handled = this.ProcessAlarmFaceDetectionData(alarmData, callback, ref deviceEvents);
				}
				else
				{
					callback?.Trace(null, "\"{0}\" data received, device time {1}", alarmData.SmartType.Value, alarmData?.CurrentTime?.Time);
				}
			}

			return handled;
		}

		/// <summary>
		/// Only traces the target. The ID comes from the first VSD item; the type comes from the
		/// target image data, and for a person so do age, glasses, hat and sex. Returns false when
		/// there are no VSD items and true otherwise.
		/// </summary>
		protected bool ProcessAlarmVsdData(VsdData vsdData, IOnvifPluginCallBack callback, ref DeviceEvents deviceEvents)
		{
			if ((vsdData == null) || (vsdData.VsdInfo == null) || (vsdData.VsdInfo.Items == null) || (0 == vsdData.VsdInfo.Items.Count))
			{
				return false;
			}

			uint?			targetId		= vsdData.VsdInfo.Items[0].TargetId?.Value;
			if (vsdData.TargetImageData != null)
			{
				var targetType = vsdData.TargetImageData?.TargetType?.Value;
				if (targetType == "person")
				{
					var person = vsdData.TargetImageData.PersonAttributes;
					if (person != null)
					{
						callback?.Trace(null, "VSD info: target ID {0}, type {1}: {2}", targetId, targetType,
							string.Join(", ", person?.Age?.Value, person?.Glasses?.Value, person?.Hat?.Value, person?.Sex?.Value));
					}
					else
					{
						callback?.Trace(null, "VSD info: target ID {0}, type {1}", targetId, targetType);
					}
				}
				else
				{
					callback?.Trace(null, "VSD info: target ID {0}, type {1}", targetId, targetType);
				}
			}
			else
			{
				callback?.Trace(null, "VSD info: target ID {0}", targetId);
			}

			return true;
		}

		/// <summary>
		/// Reports the item as handled without reading it or adding events.
		/// </summary>
		protected bool ProcessAlarmMotionData(AlarmInfoData alarmInfo, IOnvifPluginCallBack callback, ref DeviceEvents deviceEvents)
		{
			return true;
		}

		/// <summary>
		/// Traces each non-null face entry with its attributes and the device time. Returns true
		/// for any non-empty list, even when every entry was null.
		/// </summary>
		protected bool ProcessAlarmFaceDetectionData(AlarmInfoData alarmInfo, IOnvifPluginCallBack callback, ref DeviceEvents deviceEvents)
		{
			if (alarmInfo == null || alarmInfo.ListInfo == null || alarmInfo.ListInfo.Items == null)
			{
				return false;
			}

			var vfds = alarmInfo.ListInfo.Items;
			if (vfds == null || vfds.Count == 0)
			{
				return false;
			}

			for (int i = 0; i < vfds.Count; i++)
			{
				var vfd = vfds[i];
				if (vfd == null)
				{
					continue;
				}

				callback?.Trace(null, "Face detected: ID {0}, mask \"{1}\", glasses \"{2}\", age \"{3}\", gender \"{4}\", time {5}",
					vfd.TargetId?.Value, vfd.WearMask?.Value, vfd.Glasses?.Value, vfd.Age?.Value, vfd.Sex?.Value,
					alarmInfo.CurrentTime?.Time.ToString("HH:mm:ss.fff"));
			}

			return true;
		}

		/// <summary>
		/// Turns each alarm status entry into a VCA event. The alarm name is the XML element name
		/// of a property holding an AlarmData array, the same key used in the available alarm map.
		/// Nothing is handled when the callback is null. Example: element tripwireAlarm with Id 2
		/// and a value converting to True gives tripwireAlarm:2:True before GetFullVcaRuleId is
		/// applied. An Id of 0 or less leaves the instance part empty.
		/// </summary>
		protected bool ProcessAlarmStatus(AlarmStatusInfoData alarmStatus, IOnvifPluginCallBack callback, ref DeviceEvents deviceEvents)
		{
			bool		handled			= false;

			if ((alarmStatus != null) && (callback != null))
			{
				var alarmStatusProperties = alarmStatus.GetType().GetProperties();
				foreach (var propertyInfo in alarmStatusProperties)
				{
					var attributes = Attribute.GetCustomAttributes(propertyInfo, typeof(XmlElementAttribute), false);
					if ((attributes == null) || (attributes.Length == 0))
					{
						continue;
					}

					var alarmDataValue = propertyInfo.GetValue(alarmStatus, null);
					if ((alarmDataValue == null) || !(alarmDataValue is AlarmData[]))
					{
						continue;
					}

					string		alarmName		= ((XmlElementAttribute)attributes[0]).ElementName;
					if (string.IsNullOrEmpty(alarmName))
					{
						continue;
					}

					foreach (var alarmData in ((AlarmData[])alarmDataValue))
					{
						string		alarmInstance		= null;

						if (0 < alarmData.Id)
						{
							alarmInstance = Convert.ToString(alarmData.Id);
						}

						// Created lazily, so a batch without status entries leaves deviceEvents
						// null and no event is sent.
						if (null == deviceEvents)
						{
							deviceEvents = new DeviceEvents();
						}
						if (null == deviceEvents.VcaEvents)
						{
							deviceEvents.VcaEvents = new List<KeyValuePair<string, string>>();
						}

						string			vcaRuleId		= GetFullVcaRuleId(GetVcaRuleId(alarmName, alarmInstance, Convert.ToString(alarmData.Value)));
						string			vcaAnalyticData	= string.Empty;

						deviceEvents.VcaEvents.Add(new KeyValuePair<string, string>(vcaRuleId, vcaAnalyticData));

						// Falls back to the element name when the alarm is not in the stored map.
						string	alarmTitle	= FindAlarmTitle(alarmName);
						if (null == alarmTitle)
						{
							alarmTitle = alarmName;
						}

						callback.Info(null, "\"{0}\" alarm status received, ID {1}, value \"{2}\", VCA rule \"{3}\" will be triggered", alarmTitle, alarmData.Id, alarmData.Value, vcaRuleId);

						handled = true;
					}
				}
			}

			return handled;
		}
		#endregion

		#region -- Implementation helpers --
		/// <summary>
		/// Returns default(T), which is null for reference types, for a null or empty string.
		/// Responses are read with checkChars false, so characters outside the XML character range
		/// do not stop parsing.
		/// </summary>
		protected static T DeserializeXml<T>(string xml, bool checkChars = true)
		{
			T retValue = default(T);

			if (!string.IsNullOrEmpty(xml))
			{
				var serializer = new XmlSerializer(typeof(T));
				using (var textReader = new System.IO.StringReader(xml))
				using (var xmlReader = XmlReader.Create(textReader, new XmlReaderSettings() { CheckCharacters = checkChars }))
				{
					retValue = (T)serializer.Deserialize(xmlReader);
				}
			}

			return retValue;
		}

		/// <summary>
		/// Writes indented XML with tabs and CRLF line breaks. The XmlWriter is disposed before the
		/// text is read, so all of its output has reached the string writer.
		/// </summary>
		protected static string SerializeXml<T>(T data, bool checkChars = true)
		{
			var retValue = string.Empty;
			var serializer = new XmlSerializer(typeof(T));
			using (var textWriter = new StringWriterUtf8())
			{
				using (var xmltextWriter = XmlWriter.Create(textWriter, new XmlWriterSettings() { CheckCharacters = checkChars, Encoding = Encoding.UTF8, Indent = true, IndentChars = "\t", NewLineChars = "\r\n" }))
				{
					serializer.Serialize(xmltextWriter, data);
				}
				textWriter.Flush();
				retValue = textWriter.ToString();
			}

			return retValue;
		}

		/// <summary>
		/// Joins name, instance and status with colons; an empty instance leaves two adjacent
		/// colons, so motionAlarm, null and True give motionAlarm::True.
		/// </summary>
		protected string GetVcaRuleId(string ruleName, string instance, string ruleStatus)
		{
			return string.Format("{0}:{1}:{2}", ruleName, (!string.IsNullOrEmpty(instance)) ? instance : "", ruleStatus);
		}

		/// <summary>
		/// Returns a copy made under the lock, or null when no settings were stored. With
		/// resetEvent true the config-updated event is reset in the same lock, so any update made
		/// after the copy sets it again.
		/// </summary>
		protected DriverConfigData GetDriverConfigDataCopy(bool resetEvent)
		{
			DriverConfigData		driverConfigData		= null;

			lock (_lock)
			{
				if (_driverConfigData != null)
				{
					driverConfigData = new DriverConfigData()
					{
						Host = (string)_driverConfigData.Host?.Clone(),
						WebPort = _driverConfigData.WebPort,
						Secure = _driverConfigData.Secure,
						Username = (string)_driverConfigData.Username?.Clone(),
						Password = (string)_driverConfigData.Password?.Clone(),
					};
				}

				if (resetEvent)
				{
					this._configUpdatedEvent?.Reset();
				}
			}

			return driverConfigData;
		}

		/// <summary>
		/// Appends the prefix and the value, putting the delimiter first only when the builder
		/// already has text. Returns false and appends nothing for an empty value or a null
		/// builder. Example: builder a, prefix x= and value 1 give a,x=1.
		/// </summary>
		protected bool AddStringToBuilder(string prefix, string value, StringBuilder builder, string delimiter = ",")
		{
			if (string.IsNullOrEmpty(value) || (null == builder))
			{
				return false;
			}

			if ((0 < builder.Length) && !string.IsNullOrEmpty(delimiter))
			{
				builder.Append(delimiter);
			}

			if (!string.IsNullOrEmpty(prefix))
			{
				builder.Append(prefix);
			}

			builder.Append(value);

			return true;
		}
		#endregion

		#region -- API --
		/// <summary>
		/// Sends a real-time subscribe request for channel 0 to the long-polling port, listing the
		/// detectors chosen by CreateSubscribeDataItemList. The parsed response carries the server
		/// address that the later pull and unsubscribe requests quote. The trace lists the
		/// detectors that were requested, not a confirmation from the device.
		/// </summary>
		protected SubscribeResponseData Subscribe(DriverConfigData driverConfigData, HttpClient httpClient, CancellationToken cancellationToken)
		{
			if (driverConfigData == null)
			{
				throw new InvalidOperationException("Driver config data is null");
			}

			if (httpClient == null)
			{
				throw new InvalidOperationException("HTTP client is null");
			}

			var subscribeDataItemList = this.CreateSubscribeDataItemList();

			var subscribeRequestData = new SubscribeRequestData()
			{
				ChannelId = new UIntData() { Value = 0 },
				InitTermTime = new UIntData() { Value = 0 },
				SubscribeFlag = new SubscribeTypesData() { Value = "REALTIME_SUBSCRIBE" },
				SubscribeList = new ListData<SubscribeListItemData>() { Count = (uint)subscribeDataItemList.Count, Items = subscribeDataItemList }
			};

			string requestMessage = SerializeXml<SubscribeRequestData>(subscribeRequestData);

			// Scheme and port come from the port config read at the start of the session, not from
			// the web port settings.
			string fullUrl = this.LongPollingHttp ?
				(string.Format("http://{0}:{1}/SetSubscribe", driverConfigData.Host, this.LongPollingPort)) :
				(string.Format("https://{0}:{1}/SetSubscribe", driverConfigData.Host, this.LongPollingPort));

			var responseRawData = this.Upload(httpClient, fullUrl, Encoding.UTF8.GetBytes(requestMessage), cancellationToken, 4000);

			var callback = Callback;
			if (callback != null)
			{
				foreach (var subscribeDataItem in subscribeRequestData.SubscribeList.Items)
				{
					callback.Trace(null, "Subscribed to detector \"{0}\", type \"{1}\"", subscribeDataItem.SmartType?.Value, subscribeDataItem.SubscribeRelation?.Value);
				}
			}

			return DeserializeXml<SubscribeResponseData>(Encoding.UTF8.GetString(responseRawData), false);
		}

		/// <summary>
		/// Builds the unsubscribe list again from the alarm map as it stands now, and names the
		/// subscription by the server address that Subscribe returned.
		/// </summary>
		protected UnsubscribeResponseData Unsubscribe(DriverConfigData driverConfigData, HttpClient httpClient, SubscribeResponseData subscribeData, CancellationToken cancellationToken)
		{
			if (driverConfigData == null)
			{
				throw new InvalidOperationException("Driver config data is null");
			}

			if (httpClient == null)
			{
				throw new InvalidOperationException("HTTP client is null");
			}

			var subscribeDataItemList = CreateSubscribeDataItemList();

			var unsubscribeRequestData = new UnsubscribeRequestData()
			{
				ServerAddressRaw = subscribeData.ServerAddress,
				UnsubscribeList = new ListData<SubscribeListItemData>() { Count = (uint)subscribeDataItemList.Count, Items = subscribeDataItemList }
			};

			string requestMessage = SerializeXml<UnsubscribeRequestData>(unsubscribeRequestData);

			string fullUrl = this.LongPollingHttp ?
				(string.Format("http://{0}:{1}/SetUnSubscribe", driverConfigData.Host, this.LongPollingPort)) :
				(string.Format("https://{0}:{1}/SetUnSubscribe", driverConfigData.Host, this.LongPollingPort));

			var responseRawData = this.Upload(httpClient, fullUrl, Encoding.UTF8.GetBytes(requestMessage), cancellationToken, 4000);

			return DeserializeXml<UnsubscribeResponseData>(Encoding.UTF8.GetString(responseRawData), false);
		}

		/// <summary>
		/// The request body depends only on the timeout, the message limit and the server address.
		/// It is serialized once and reused from the cache while those three stay the same, so a
		/// new subscription address causes one rebuild.
		/// </summary>
		protected PullMessagesResponseData GetPullMessages(DriverConfigData driverConfigData, HttpClient httpClient, SubscribeResponseData subscribeData, uint timeout, uint messageLimit, CancellationToken cancellationToken)
		{
			if (driverConfigData == null)
			{
				throw new InvalidOperationException("Driver config data is null");
			}

			if (httpClient == null)
			{
				throw new InvalidOperationException("HTTP client is null");
			}

			byte[]		requestMessage		= null;

			lock (_lock)
			{
				if (
					(null != this._cachedPullMessageRequest) &&
					(this._cachedPullMessageRequest.Timeout == timeout) &&
					(this._cachedPullMessageRequest.MessageLimit == messageLimit) &&
					(this._cachedPullMessageRequest.ServerAddress == subscribeData.ServerAddress)
					)
				{
					requestMessage			= this._cachedPullMessageRequest.Data;
				}
			}

			if (null == requestMessage)
			{
				var pullMessagesRequestData = new PullMessagesRequestData()
				{
					ServerAddressRaw = subscribeData.ServerAddress,
					Timeout = new UIntData() { Value = timeout },
					MessageLimit = new UIntData() { Value = messageLimit }
				};

				requestMessage = Encoding.UTF8.GetBytes(SerializeXml<PullMessagesRequestData>(pullMessagesRequestData));

				lock (_lock)
				{
					if (null == this._cachedPullMessageRequest)
					{
						this._cachedPullMessageRequest = new CachedPullMessageRequestData();
					}
					this._cachedPullMessageRequest.Timeout = timeout;
					this._cachedPullMessageRequest.MessageLimit = messageLimit;
					this._cachedPullMessageRequest.ServerAddress = subscribeData.ServerAddress;
					this._cachedPullMessageRequest.Data = requestMessage;
				}
			}

			string fullUrl = this.LongPollingHttp ?
				(string.Format("http://{0}:{1}/GetPullMessages", driverConfigData.Host, this.LongPollingPort)) :
				(string.Format("https://{0}:{1}/GetPullMessages", driverConfigData.Host, this.LongPollingPort));

			var responseRawData = this.Upload(httpClient, fullUrl, requestMessage, cancellationToken, 4000);

			return DeserializeXml<PullMessagesResponseData>(Encoding.UTF8.GetString(responseRawData), false);
		}

		/// <summary>
		/// Reads the port configuration over the regular web port with the configured credentials.
		/// </summary>
		protected PortConfigData GetPortConfig(DriverConfigData driverConfigData, CancellationToken cancellationToken)
		{
			string		fullUrl		= GetLocation(driverConfigData, "/GetPortConfig");

			var			rawResponse	= this.Download(fullUrl, driverConfigData?.Username, driverConfigData?.Password, cancellationToken, 4000);

			return DeserializeXml<PortConfigData>(Encoding.UTF8.GetString(rawResponse), false);
		}

		/// <summary>
		/// Reads the device's current alarm status over the regular web port; its elements show
		/// which alarms exist and which instances they have.
		/// </summary>
		protected AlarmStatusResponseData GetAlarmStatus(DriverConfigData driverConfigData, CancellationToken cancellationToken)
		{
			string		fullUrl		= GetLocation(driverConfigData, "/GetAlarmStatus");

			var			rawResponse	= this.Download(fullUrl, driverConfigData?.Username, driverConfigData?.Password, cancellationToken, 4000);

			return DeserializeXml<AlarmStatusResponseData>(Encoding.UTF8.GetString(rawResponse), false);
		}

		protected string GetLocation(DriverConfigData driverConfigData, string path)
		{
			if (driverConfigData == null)
			{
				throw new InvalidOperationException("Driver config data is null");
			}

			return string.Format("{0}://{1}:{2}{3}", driverConfigData.Secure ? "https" : "http", driverConfigData.Host, driverConfigData.WebPort, path);
		}

		/// <summary>
		/// Finds the alarms the device reports by reflecting over the status object's properties
		/// that carry an XmlElement attribute and have a value. Only element names found in the
		/// known table are kept, keyed by that name, and their instances are the positive Ids of
		/// AlarmData entries. Returns null for a null response and an empty map when the response
		/// has no status part.
		/// </summary>
		protected Dictionary<string, AvailableAlarmDesc> CreateAvailableAlarmMap(AlarmStatusResponseData alarmStatus)
		{
			Dictionary<string, AvailableAlarmDesc>		retVal				= null;

			if (null != alarmStatus)
			{
				retVal = new Dictionary<string, AvailableAlarmDesc>();

				if (alarmStatus.AlarmStatus != null)
				{
					var			alarmStatusInfo			= alarmStatus.AlarmStatus;
					var			alarmStatusProperties	= alarmStatusInfo.GetType().GetProperties();

					foreach (var propertyInfo in alarmStatusProperties)
					{
						var attributes = Attribute.GetCustomAttributes(propertyInfo, typeof(XmlElementAttribute), false);
						if ((attributes == null) || (attributes.Length == 0))
						{
							continue;
						}

						var alarmDataValue = propertyInfo.GetValue(alarmStatusInfo, null);
						if (alarmDataValue == null)
						{
							continue;
						}

						List<string>		instanceList			= null;

						if (alarmDataValue is AlarmData[])
						{
							foreach (var alarmData in ((AlarmData[])alarmDataValue))
							{
								var instance = alarmData.Id;
								if (0 < instance)
								{
									if (null == instanceList)
									{
										instanceList = new List<string>();
									}

									instanceList.Add(Convert.ToString(instance));
								}
							}
						}

						// The first XmlElement attribute's name is taken as the alarm name.
						string alarmName = ((XmlElementAttribute)attributes[0]).ElementName;
						if (!string.IsNullOrEmpty(alarmName))
						{
							foreach (var knownDesc in KNOWN_DETECTOR_DESC_ARRAY)
							{
								if ((null != knownDesc) && (knownDesc.AlarmName == alarmName))
								{
									retVal[alarmName] = new AvailableAlarmDesc()
									{
										Desc = knownDesc,
										Instances = instanceList
									};

									break;
								}
							}
						}
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Logs each available alarm with its title, its instances if any, and its detector type.
		/// </summary>
		protected void TraceAvailableAlarmMap(Dictionary<string, AvailableAlarmDesc> availableAlarmMap, IOnvifPluginCallBack callback)
		{
			if (availableAlarmMap != null)
			{
				foreach (var item in availableAlarmMap)
				{
					if ((null != item.Value) && (null != item.Value.Desc))
					{
						var				desc		= item.Value.Desc;
						var				instances	= item.Value.Instances;

						if ((null == instances) || (0 == instances.Count))
						{
							Callback?.Trace(null, "Found alarm \"{0}\" ({1}), detector \"{2}\"", desc.AlarmName, desc.AlarmTitle, desc.DetectorType);
						}
						else
						{
							Callback?.Trace(null, "Found alarm \"{0}\" ({1}), instance(s) [{2}], detector \"{3}\"", desc.AlarmName, desc.AlarmTitle, string.Join(", ", instances), desc.DetectorType);
						}
					}
				}
			}
		}

		/// <summary>
		/// Chooses the detectors to subscribe to. With a stored alarm map, these are the detectors
		/// of available alarms plus every known detector without an alarm name; without a map, they
		/// are every known detector. Entries with the same detector type and subscribe relation are
		/// sent once, so the three AVD entries give a single item.
		/// </summary>
		protected List<SubscribeListItemData> CreateSubscribeDataItemList()
		{
			List<SubscribeListItemData>		subscribeDataItemList		= new List<SubscribeListItemData>();
			HashSet<string>					detectorSet					= new HashSet<string>();

			lock (_lock)
			{
				if (null != _availableAlarmMap)
				{
					foreach (var availableAlarm in _availableAlarmMap)
					{
						if (availableAlarm.Value.Desc != null)
						{
							AddSubscribeListItemData(availableAlarm.Value.Desc, detectorSet, subscribeDataItemList);
						}
					}

					// Detectors without an alarm name are requested as well.
					for (int i = 0; i < KNOWN_DETECTOR_DESC_ARRAY.Length; ++i)
					{
						var knownDesc = KNOWN_DETECTOR_DESC_ARRAY[i];
						if ((null != knownDesc) && string.IsNullOrEmpty(knownDesc.AlarmName))
						{
							AddSubscribeListItemData(knownDesc, detectorSet, subscribeDataItemList);
						}
					}

					// Returning inside the lock releases it; the fallback below runs only when no
					// map exists.
					return subscribeDataItemList;
				}
			}

			// If nothing else is known, subscribe to all known detectors.
			for (int i = 0; i < KNOWN_DETECTOR_DESC_ARRAY.Length; ++i)
			{
				AddSubscribeListItemData(KNOWN_DETECTOR_DESC_ARRAY[i], detectorSet, subscribeDataItemList);
			}

			return subscribeDataItemList;
		}

		/// <summary>
		/// Returns false for a duplicate pair of detector type and relation, or for null inputs; a
		/// null set turns off the duplicate check.
		/// </summary>
		protected bool AddSubscribeListItemData(AlarmDesc alarmDesc, HashSet<string> detectorSet, List<SubscribeListItemData> list)
		{
			if ((null == list) || (null == alarmDesc))
			{
				return false;
			}

			if (null != detectorSet)
			{
				string		detectorKey		= alarmDesc.DetectorType + ":" + alarmDesc.SubscribeType;
				if (detectorSet.Contains(detectorKey))
				{
					return false;
				}

				detectorSet.Add(detectorKey);
			}

			list.Add(new SubscribeListItemData()
			{
				SmartType = new SubscribeTypeData() { Value = alarmDesc.DetectorType } ,
				SubscribeRelation = new SubscribeRelationData() { Value = alarmDesc.SubscribeType }
			});

			return true;
		}

		/// <summary>
		/// Looks up the display title in the stored map; returns null when the map is absent or has
		/// no such alarm.
		/// </summary>
		protected string FindAlarmTitle(string alarmName)
		{
			string		retVal		= null;

			lock (_lock)
			{
				if ((null != _availableAlarmMap) && _availableAlarmMap.ContainsKey(alarmName))
				{
					retVal = _availableAlarmMap[alarmName].Desc.AlarmTitle;
				}
			}

			return retVal;
		}
		#endregion
	}
}
