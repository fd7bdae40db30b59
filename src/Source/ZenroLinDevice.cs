/*
 * Passes plugin calls through to a ZenroLinMonitor. SetModel creates the monitor; channel
 * activation, configuration updates, rule-definition queries and termination are then forwarded to
 * it. Before SetModel runs, Monitor is null, so those calls do nothing or report no rule
 * definitions. Callback and Monitor are read and written under one lock, so callers on other
 * threads see the latest references. Exceptions from activation, configuration updates and
 * termination are sent to the callback as warnings rather than thrown.
 */
using System;
using System.Collections.Generic;

using OnvifPluginHelpers;

using VMSManagedDevices;

namespace ZenroLin
{
    public class ZenroLinDevice : IOnvifDevicePlugin
    {
        protected IOnvifPluginCallBack _callback;
        protected ZenroLinMonitor _eventMonitor;

        /// <summary>
        /// Guards only reads and writes of the two references. The monitor calls themselves run
        /// outside the lock.
        /// </summary>
        protected readonly object _lock = new object();



        protected IOnvifPluginCallBack Callback { get { lock (_lock) { return _callback; } } set { lock (_lock) { _callback = value; } } }
        protected ZenroLinMonitor Monitor { get { lock (_lock) { return _eventMonitor; } } set { lock (_lock) { _eventMonitor = value; } } }
        public ZenroLinDevice(IOnvifPluginCallBack callback)
        {
            Callback = callback;
        }

        /// <summary>
        /// true starts monitoring the channel with the current callback. false stops it, passing
        /// false as the second argument.
        /// </summary>
        public void ActivateChannel(int channelId, bool activate)
        {
            try
            {
                if (activate)
                {
                    Monitor?.Start(channelId, Callback);
                }
                else
                {
                    Monitor?.Stop(channelId, false);
                }
            }
            catch (Exception ex)
            {
                Callback?.Warning(ex, "Failed to activate/deactivate LPR monitor");
            }
        }

        public void PushMetadata(int channelId, string data)
        {
        }
        /// <summary>
        /// Returns null unless VcaRuleDefinitions is requested. In that case it returns a new
        /// ConfigurationData whose VcaRuleDefs stays null if no monitor exists yet.
        /// </summary>
        public ConfigurationData GetConfigurationData(int channelId, ConfigurationFlags flags)
        {
            ConfigurationData configurationData = null;

            if (flags.HasFlag(ConfigurationFlags.VcaRuleDefinitions))
            {
                configurationData = configurationData ?? new ConfigurationData();
                configurationData.VcaRuleDefs = Monitor?.GetVcaRuleDefinitions(); }

            return configurationData;
        }
        /// <summary>
        /// Reports rule definitions as the only configuration it can supply, and turns off RTSP
        /// metadata subscription.
        /// </summary>
        public Services GetServices()
        {
            return new Services
            {
                ConfigurationFlags = ConfigurationFlags.VcaRuleDefinitions,
                RtspMetadataSubscription = false,
            };
        }

        public void SetDeviceConfig(
            string deviceTitle
            , NetworkConfig config
            , List<DigitalOutputConfig> digitalOutputConfigList
            , string advancedConfig)
        {
            try { Monitor?.UpdateConfig(deviceTitle, config, advancedConfig); }
            catch (Exception ex) { Callback?.Warning(ex, "Failed to update configuration of LPR monitor"); }
        }
        /// <summary>
        /// model is not used. Every call replaces Monitor with a new instance, and the previous one
        /// is not stopped here.
        /// </summary>
        public void SetModel(Model model)
        {

            Monitor = CreateEventMonitor();
            Callback?.Info(null,"Event monitor has been created");
        }

        /// <summary>
        /// Stops through channel 0 with true as the second argument.
        /// </summary>
        public void Terminate()
        {
            try { Monitor?.Stop(0, true); }
            catch (Exception ex) { Callback?.Warning(ex, "Failed to terminate LPR monitor"); }
        }

        protected ZenroLinMonitor CreateEventMonitor()
        {
            return new ZenroLinMonitor("ZenroLin");
        }
    }
}
