using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace IpPbx.Client.AudioDevices.SDK
{
    #region Public Classes

    /// <summary>
    /// Base class for audio device plugins as expected by IP-Terminal for Windows.
    /// </summary>
    [ComVisible(true)]
    [Guid("9FBA3216-90E1-48aa-8F1A-AECC45FDCF32")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(_IAudioDeviceEvents))]
    public abstract class AudioDevice : AudioDevicePluginTraceSink, IAudioDevice, IDisposable
    {
        #region Delegates

        /// <summary>
        /// Handler for the <see cref="OnAudioEnabled"/> event.
        /// </summary>
        public delegate void OnAudioEnabledHandler(int bAudioEnabled);

        /// <summary>
        /// Handler for the <see cref="OnDetached"/> event.
        /// </summary>
        public delegate void OnDetachedHandler();

        /// <summary>
        /// Handler for the <see cref="OnHeadsetState"/> event.
        /// </summary>
        public delegate void OnHeadsetStateHandler(int bWeared);

        /// <summary>
        /// Handler for the <see cref="OnHook"/> event.
        /// </summary>
        public delegate void OnHookHandler(int hookOff, AudioMode mode);

        /// <summary>
        /// Handler for the <see cref="OnMute"/> event.
        /// </summary>
        public delegate void OnMuteHandler(int mute);

        /// <summary>
        /// Handler for the <see cref="OnReInitialisation"/> event.
        /// </summary>
        public delegate void OnReInitialisationHandler();

        /// <summary>
        /// Handler for the <see cref="OnRejectCall"/> event.
        /// </summary>
        public delegate void OnRejectCallHandler();

        /// <summary>
        /// Handler for the <see cref="OnSpeakerKey"/> event.
        /// </summary>
        public delegate void OnSpeakerKeyHandler(int bDown);

        /// <summary>
        /// Handler for the <see cref="OnVolume"/> event.
        /// </summary>
        public delegate void OnVolumeHandler(SoundChannel channel, short Level, AudioLevelPercentType AudioLevelPercentType);

        #endregion

        #region Events

        /// <summary>
        /// IAudioDevice: This event is fired when the audio is enabled by the plugin.
        /// Do not return this event if hooked off is disabled.
        /// </summary>
        public event OnAudioEnabledHandler OnAudioEnabled;

        /// <summary>
        /// IAudioDevice: This event is fired when the audio device is detached.
        /// </summary>
        public event OnDetachedHandler OnDetached;

        /// <summary>
        /// IAudioDevice: This event is fired when the state on a headset changes. 
        /// </summary>
        public event OnHeadsetStateHandler OnHeadsetState;

        /// <summary>
        /// IAudioDevice: This event is fired when the mode is changed by the user.
        /// </summary>
        public event OnHookHandler OnHook;

        /// <summary>
        /// IAudioDevice: This event is fired when the mute-state of the microphone is changed by the user.
        /// </summary>
        public event OnMuteHandler OnMute;

        /// <summary>
        /// IAudioDevice: This event is fired to trigger a re-initialisation of the audio devices.
        /// It is fired whenever a relevant setting is changed. (Microphone, playback devices.)
        /// </summary>
        public event OnReInitialisationHandler OnReInitialisation;

        /// <summary>
        /// IAudioDevice: This event is fired when the user presses a hardware key on the speaker phone (HandsfreeKey) changes. 
        /// </summary>
        public event OnSpeakerKeyHandler OnSpeakerKey;

        /// <summary>
        /// IAudioDevice: This event is fired when a device volume changed.
        /// \param Channel is the channel to change.
        /// \param level is the volume if AudioLevelPercentType == AudioLevelPercentType.APT_PERCENT
        ///      AND the new volume in absolute values (dB) if AudioLevelPercentType == AudioLevelPercentType.APT_ABSOLUTE
        /// </summary>
        public event OnVolumeHandler OnVolume;

        /// <summary>
        /// IAudioDevice: This event is fired when the plugin detects a specific key for rejecting calls.
        /// </summary>
        public event OnRejectCallHandler OnRejectCall;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the friendly name of the audio device.
        /// </summary>
        public abstract string FriendlyName { get; }

        /// <summary>
        /// Gets the preferred audio modes of the audio device.
        /// </summary>
        public abstract AudioModeField PreferredAudioModes { get; }

        /// <summary>
        /// Gets the supported audio modes of the audio device.
        /// </summary>
        public abstract AudioModeField SupportedAudioModes { get; }

        /// <summary>
        /// Gets the current audio mode for the audio device.
        /// </summary>
        public AudioMode CurrentAudioMode
        {
            get
            {
                return currentAudioMode;
            }
            // Assigning the property directly never calls OnAudiomodeChanged; only
            // IAudioDevice.SetAudioMode does.
            set
            {
                currentAudioMode = value;
            }
        }

        /// <summary>
        /// Gets whether the audio device is open.
        /// </summary>
        public virtual bool IsOpen
        {
            get
            {
                // The base class always reports the device as open.
                return true;
            }
        }

        /// <summary>
        /// Gets the firmware version of the audio device.
        /// </summary>
        public virtual string FirmwareVersion
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the product id of the audio device.
        /// </summary>
        public virtual uint ProductID
        {
            get
            {
                return 0u;
            }
        }

        /// <summary>
        /// Gets the vendor id of the audio device.
        /// </summary>
        public virtual uint VendorID
        {
            get
            {
                return 0u;
            }
        }

        #endregion

        #region IAudioDevice

        object IAudioDevice.DefaultAudioMode
        {
            get
            {
                // The modes come out in a fixed order: handset, headset, handsfree. For example,
                // Headset | Handsfree gives [AM_HEADSET, AM_HANDSFREE], and None gives an empty
                // array.
                var defaultAudioModeField = PreferredAudioModes;

                return ConvertAudioModeFieldToAudioModes(defaultAudioModeField).ToArray();
            }
        }

        string IAudioDevice.FirmwareVersion
        {
            get
            {
                return FirmwareVersion;
            }
        }

        int IAudioDevice.IsOpen
        {
            get
            {
                // COM callers get 1 for open and 0 for closed.
                return IsOpen ? 1 : 0;
            }
        }

        #endregion

        #region Abstract methods

        /// <summary>
        /// Returns the default volume for the specified audio mode and sound channel.
        /// </summary>
        public abstract ushort GetDefaultVolume(AudioMode am, SoundChannel sc);

        /// <summary>
        /// Returns if the specified sound channel is supported in the specified audio mode.
        /// </summary>
        public abstract bool IsSoundChannelSupported(AudioMode am, SoundChannel sc);

        /// <summary>
        /// Returns the identifier of the specified sound channel.
        /// </summary>
        public abstract string GetSoundChannelID(SoundChannel sc);

        /// <summary>
        /// Returns if the specified audio volume control belongs to this device.
        /// </summary>
        public abstract bool IsChannelUsedByDevice(IAudioVolumeControl ctrl);

        #endregion

        #region Public methods

        #region IAudioDevice

        object IAudioDevice.EnumSoundChannelIDs()
        {
            var channelIds = GetSoundChannelList();

            if (channelIds == null)
            {
                // COM callers always receive an array. GetSoundChannelList returns null only after
                // an exception.
                return new object[0];
            }

            return channelIds;
        }

        void IAudioDevice.Open()
        {
            Open();
        }

        int IAudioDevice.SetAudioMode(AudioMode newVal)
        {
            // The mode is stored before the callback runs, so an override that reads
            // CurrentAudioMode already sees the new value.
            var oldAudioMode = CurrentAudioMode;
            CurrentAudioMode = newVal;
            var result = false;

            // Setting the current mode again skips the callback and reports 0.
            if (oldAudioMode != newVal)
            {
                result = OnAudiomodeChanged(oldAudioMode, CurrentAudioMode);
            }

            return result ? 1 : 0;
        }

        void IAudioDevice.SetDisplayHookState(int hookedOff)
        {
            SetHookedOff(GetBoolValue(hookedOff));
        }

        void IAudioDevice.SetAudioLink(int open)
        {
            SetAudioLink(GetBoolValue(open));
        }

        void IAudioDevice.SetDisplayMuteState(int muted)
        {
            SetMuted(GetBoolValue(muted));
        }

        int IAudioDevice.SetOpenListening(int enabled)
        {
            var oldVal = openListening;
            openListening = GetBoolValue(enabled);

            // The short-circuit means the override runs only when the flag actually flips. The
            // first call with 0 does nothing, because the field starts as false.
            return oldVal != openListening && OnOpenListeningChanged(openListening) ? 1 : 0;
        }

        void IAudioDevice.StartRinger(int ringingDevice, int silent)
        {
            // The silent flag is inverted into the ringing flag. For example, StartRinger(1, 0)
            // becomes SetRinger(true, true), and StopRinger becomes SetRinger(false, false).
            SetRinger(!GetBoolValue(silent), GetBoolValue(ringingDevice));
        }

        void IAudioDevice.StopRinger()
        {
            SetRinger(false, false);
        }

        /// <summary>
        /// Starts or stops the ringer of the device.
        /// </summary>
        public virtual void SetRinger(bool ringing, bool isRingingDevice)
        {
        }

        #endregion

        #region IAudioDevicePlugin

        int IAudioDevice.GetIsSoundChannelSupported(AudioMode am, SoundChannel sc)
        {
            return IsSoundChannelSupported(am, sc) ? 1 : 0;
        }

        int IAudioDevice.GetIsAudiomodeSupported(AudioMode am)
        {
            return IsAudiomodeSupported(am) ? 1 : 0;
        }

        /// <summary>
        /// IAudioDevicePlugin: Specifies the current call data of telephony services.
        /// </summary>
        public virtual void SetDisplayCallerInfo(string bstrCallerInfo)
        {
        }

        /// <summary>
        /// IAudioDevicePlugin: Determines whether soft-ware-echo cancellation should be done or not. 
        /// </summary>
        public virtual int UseSoftwareEchoCancellation(SoundChannel sc)
        {
            return 0;
        }

        /// <summary>
        /// Determine whether using software-echo canceller or not.
        /// </summary>
        public virtual int UseSoftwareEC(AudioMode am)
        {
            return 0;
        }

        /// <summary>
        /// Returns the initial delay for SW-AEC.
        /// </summary>
        public virtual int InitialDelayEC(AudioMode am)
        {
            // This is the default initial delay for plugins that do not override it.
            return -1;
        }

        /// <summary>
        /// IAudioDevicePlugin: Determines whether volume correction for playing files should be done or not.
        /// </summary>
        public virtual int PlayfileVolumeCorrection()
        {
            return 0;
        }

        /// <summary>
        /// IAudioDevicePlugin: Specifies the number of current voicemail indicator (newVoicemail = -1 means: no information available)
        /// </summary>
        public virtual void SetVoicemailIndicator(int newVoicemail)
        {
        }

        /// <summary>
        /// Returns the preferred sample rate in Hz.
        /// </summary>
        public virtual int GetPreferredSampleRate()
        {
            // This default is used unless a plugin overrides it.
            return 8000;
        }

        /// <summary>
        /// Opens the audio device.
        /// </summary>
        public virtual void Open()
        {
            Trace("AudioDevice: Open()");
        }

        #endregion

        /// <summary>
        /// Returns if the specified audio modus is supported.
        /// </summary>
        public virtual bool IsAudiomodeSupported(AudioMode am)
        {
            AudioModeField fAM = ConvertAudioModeToAudioModeField(am);
            // A mode counts as available if it is in either the preferred set or the supported
            // set.
            AudioModeField fSupported = PreferredAudioModes | SupportedAudioModes;

            // AM_NONE and unmapped modes convert to None, so the AND is 0 and the mode is reported
            // as unsupported.
            return (fAM & fSupported) != 0;
        }

        /// <summary>
        /// Sets a channel-specific volume value.
        /// </summary>
        public virtual void SetVolume(SoundChannel sc, ushort volume)
        {
            Trace($"SetVolume ({sc}, {volume})");

            try
            {
                IAudioVolumeControl audioVolumeCtrl = null;

                // Sound channels other than speaker and microphone leave the control null, so the
                // call changes nothing.
                if (sc == SoundChannel.SC_SPEAKER)
                {
                    audioVolumeCtrl = GetSpeakerDeviceDescription();
                }
                else if (sc == SoundChannel.SC_MICROPHONE)
                {
                    audioVolumeCtrl = GetCaptureDeviceDescription();
                }

                if (audioVolumeCtrl != null)
                {
                    // Convert.ToByte throws OverflowException for values above 255, for example
                    // 300. The catch below traces it and leaves the volume unchanged. Values from
                    // 0 to 255 pass unchecked.
                    audioVolumeCtrl.VolumePercent = Convert.ToByte(volume);
                }
            }
            catch (Exception ex)
            {
                HandleGeneralException(ex);
            }
        }

        /// <summary>
        /// Enumerates channel identifiers for the specified audio modus.
        /// </summary>
        public virtual string[] GetSoundChannelList()
        {
            try
            {
                lock (audioVolumeControlInfoDictSyncObj)
                {
                    // The dictionary is filled lazily on first use. While no controls are found,
                    // every call repeats the full update.
                    if (audioVolumeControlInfoDict.Count == 0)
                    {
                        UpdateAudioVolumeControlListInternal(true);
                    }

                    var ids = new List<string>();

                    foreach (var audioVolumeControlInfo in audioVolumeControlInfoDict.Values)
                    {
                        var ctrlInterface = audioVolumeControlInfo.AudioVolumeCtrlInterface;

                        // Guid.ToString() uses the default "D" format, with 32 lowercase hex
                        // digits in hyphenated groups.
                        ids.Add(FormatGuidForLineMgr(ctrlInterface.GUID));
                    }

                    return ids.ToArray();
                }
            }
            catch (Exception ex)
            {
                HandleGeneralException(ex);
            }

            // Reached only when the lookup threw.
            return null;
        }

        /// <summary>
        /// Determines the count of media buffer.
        /// </summary>
        public virtual int GetMediaBufferCount(AudioMode am, SoundChannel sc)
        {
            Trace($"GetMediaBufferCount (am: {am}, sc: {sc})");

            // A fixed default of three buffers is used for every mode and channel.
            return 3;
        }

        /// <summary>
        /// Sets a flag whether the device is hooked off or not.
        /// </summary>
        public virtual void SetHookedOff(bool hookedOff)
        {
        }

        /// <summary>
        /// Sets a flag whether the device is open or not.
        /// </summary>
        public virtual void SetAudioLink(bool open)
        {
        }

        /// <summary>
        /// Sets a flag whether the microphone is muted or not.
        /// </summary>
        public virtual void SetMuted(bool muted)
        {
        }

        /// <summary>
        /// Closes the Device.
        /// </summary>
        public virtual void Close()
        {
            Trace("AudioDevice: Close()");
        }

        /// <summary>
        /// This method is used as event sink for <see cref="_IAudioVolumeControlEvents.OnAudioVolumeEvent"/>.
        /// </summary>
        /// <remarks>
        /// The first 7 parameters are just for informational purpose only.
        /// Please use <see cref="AudioDevicePluginTraceSink.OnTraceLine"/> for logging.
        /// </remarks>
        /// <seealso cref="_IAudioVolumeControlEvents.OnAudioVolumeEvent"/>
        public void OnAudioVolumeEventSinkVolumeEvent(
            string bstrFriendlyName,
            string bstrGUID,
            AudioDeviceFormFactor formFactor,
            AudioDeviceDataFlow dataFlow,
            byte volumePercent,
            float volume,
            int mute)
        {
            try
            {
                var soundChannel = GetSoundChannelByDataFlow(bstrFriendlyName, bstrGUID, dataFlow);
                // A malformed GUID string throws FormatException, which the catch below traces; no
                // event is fired.
                var guid = new Guid(bstrGUID);

                lock (audioVolumeControlInfoDictSyncObj)
                {
                    AudioVolumeControlInfo audioVolumeControlInfo;
                    var found = audioVolumeControlInfoDict.TryGetValue(guid, out audioVolumeControlInfo);

                    // Only endpoints this device advised and still holds in the dictionary raise
                    // OnVolume. Events for any other GUID are dropped.
                    if (found)
                    {
                        // FireOnVolume runs while the lock is held, so OnVolume handlers execute
                        // inside it. A byte always fits into a short, so this conversion cannot
                        // overflow.
                        FireOnVolume(soundChannel, Convert.ToInt16(volumePercent), AudioLevelPercentType.APT_PERCENT);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleGeneralException(ex);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer would only repeat work that Dispose has just done.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Protected static methods

        /// <summary>
        /// Converts an instance of a <see cref="AudioModeField"/> to an instance of a list of <see cref="AudioMode"/>.
        /// </summary>
        protected static List<AudioMode> ConvertAudioModeFieldToAudioModes(AudioModeField audiomodeField)
        {
            var result = new List<AudioMode>();

            if ((audiomodeField & AudioModeField.Handset) != 0)
            {
                result.Add(AudioMode.AM_HANDSET);
            }

            if ((audiomodeField & AudioModeField.Headset) != 0)
            {
                result.Add(AudioMode.AM_HEADSET);
            }

            if ((audiomodeField & AudioModeField.Handsfree) != 0)
            {
                result.Add(AudioMode.AM_HANDSFREE);
            }

            return result;
        }

        /// <summary>
        /// Converts an instance of a <see cref="AudioMode"/> to a <see cref="AudioModeField"/>.
        /// </summary>
        protected static AudioModeField ConvertAudioModeToAudioModeField(AudioMode am)
        {
            AudioModeField result = AudioModeField.None;

            switch (am)
            {
                case AudioMode.AM_HANDSET:
                    result = AudioModeField.Handset;
                    break;
                case AudioMode.AM_HANDSFREE:
                    result = AudioModeField.Handsfree;
                    break;
                case AudioMode.AM_HEADSET:
                    result = AudioModeField.Headset;
                    break;
                // Callers rely on None to mean that the mode is unsupported.
                default:
                    // None will be returned.
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns a string representation of the specified Guid instance.
        /// </summary>
        protected static string FormatGuidForLineMgr(Guid guid)
        {
            return guid.ToString();
        }

        /// <summary>
        /// Finds all audio volume controls which are referring to the current device name.
        /// </summary>
        /// <seealso cref="IAudioVolumeControl"/>
        protected static List<IAudioVolumeControl> GetAudioVolumeControlsByDevice(string name)
        {
            var arrControls = new List<IAudioVolumeControl>();
            IAudioVolumeControlCollection audioVolumeCtrlCollection = new AudioVolumeControlCollectionClass();

            try
            {
                audioVolumeCtrlCollection.Initialize(name);

                try
                {
                    if (audioVolumeCtrlCollection.Count > 0)
                    {
                        for (int i = 0; i < audioVolumeCtrlCollection.Count; i++)
                        {
                            // Items that do not implement IAudioVolumeControl give null through
                            // the as cast and are skipped.
                            IAudioVolumeControl audioVolumeCtrl = audioVolumeCtrlCollection.GetAudioVolumeControl((uint)i) as IAudioVolumeControl;

                            if (audioVolumeCtrl != null)
                            {
                                // Controls with an empty GUID are never returned.
                                if (audioVolumeCtrl.GUID.Equals(Guid.Empty))
                                {
                                    continue;
                                }

                                arrControls.Add(audioVolumeCtrl);
                            }
                        }
                    }
                }
                finally
                {
                    // The collection is uninitialized even if enumeration throws part-way.
                    audioVolumeCtrlCollection.UnInitialize();
                }
            }
            catch (Exception ex)
            {
                // Errors are traced, not rethrown. The caller receives whatever was collected so
                // far, possibly an empty list but never null.
                AudioDeviceTracer.TraceException(ex);
            }
            finally
            {
                audioVolumeCtrlCollection = null;
            }

            return arrControls;
        }

        /// <summary>
        /// Converts an integer value to a boolean value.
        /// </summary>
        protected static bool GetBoolValue(int value)
        {
            // Any non-zero value counts as true, so both 1 and VARIANT_TRUE (-1) map to true.
            return value != 0;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~AudioDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the first call does any work, and a second Dispose is a no-op. The finalizer
            // passes false, so the COM connections are released only from an explicit Dispose.
            if (!disposed)
            {
                if (disposing)
                {
                    try
                    {
                        // Errors while releasing are swallowed so that Dispose never throws.
                        ClearCOMEventSink();
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }
            }

            // Indicate that the instance has been disposed.
            disposed = true;
        }

        /// <summary>
        /// Raises the <see cref="OnHook"/> event.
        /// </summary>
        protected void FireOnHook(int hookOff, AudioMode mode)
        {
            Trace($"  -> firing OnHook ({hookOff}, {mode})");

            // Exceptions thrown by handlers propagate to the caller of every Fire method, unlike
            // FireOnTraceLine, which swallows them.
            if (OnHook != null)
            {
                OnHook(hookOff, mode);
            }
        }

        /// <summary>
        /// Raises the <see cref="OnMute"/> event.
        /// </summary>
        protected void FireOnMute(int mute)
        {
            Trace($"  -> firing OnMute ({mute})");

            if (OnMute != null)
            {
                OnMute(mute);
            }
        }

        /// <summary>
        /// Raises the <see cref="OnAudioEnabled"/> event.
        /// </summary>
        protected void FireOnAudioEnabled(int audioEnabled)
        {
            Trace("  -> firing OnAudioEnabled");

            if (OnAudioEnabled != null)
            {
                OnAudioEnabled(audioEnabled);
            }
        }

        /// <summary>
        /// Raises the <see cref="OnDetached"/> event.
        /// </summary>
        protected void FireOnDetached()
        {
            Trace("  -> firing OnDetached");

            if (OnDetached != null)
            {
                OnDetached();
            }
        }

        /// <summary>
        /// Raises the <see cref="OnHeadsetState"/> event.
        /// </summary>
        protected void FireOnHeadsetState(int weared)
        {
            Trace("  -> firing OnHeadsetState");

            if (OnHeadsetState != null)
            {
                OnHeadsetState(weared);
            }
        }

        /// <summary>
        /// Raises the <see cref="OnReInitialisation"/> event.
        /// </summary>
        protected void FireOnReInitialisation()
        {
            Trace("  -> firing OnReInitialisation");

            if (OnReInitialisation != null)
            {
                OnReInitialisation();
            }
        }

        /// <summary>
        /// Raises the <see cref="OnSpeakerKey"/> event.
        /// </summary>
        protected void FireOnSpeakerKey(int down)
        {
            Trace($"  -> firing OnSpeakerKey ({down})");

            if (OnSpeakerKey != null)
            {
                OnSpeakerKey(down);
            }
        }


        /// <summary>
        /// Raises the <see cref="OnVolume"/> event.
        /// </summary>
        /// <param name="channel">is the channel to change it's value.</param>
        /// <param name="level">The value of the property. It depends on AudioLevelPercentType which kind of this property is.</param>
        /// <param name="audioLevelPercentType">specifies the kind of the property.</param>
        protected void FireOnVolume(SoundChannel channel, short level, AudioLevelPercentType audioLevelPercentType)
        {
            Trace($"  -> firing OnVolume ({channel}, {level}, {audioLevelPercentType})");

            if (OnVolume != null)
            {
                OnVolume(channel, level, audioLevelPercentType);
            }
        }

        /// <summary>
        /// Raises the <see cref="OnRejectCall"/> event.
        /// </summary>
        protected void FireOnRejectCall()
        {
            Trace("  -> firing OnRejectCall");

            if (OnRejectCall != null)
            {
                OnRejectCall();
            }
        }

        /// <summary>
        /// Identifies the sound channel by the specified dataFlow value.
        /// </summary>
        protected virtual SoundChannel GetSoundChannelByDataFlow(string bstrFriendlyName, string bstrGUID, AudioDeviceDataFlow dataFlow)
        {
            // Data flows other than render and capture are treated as speaker.
            SoundChannel soundChannel = SoundChannel.SC_SPEAKER;

            switch (dataFlow)
            {
                case AudioDeviceDataFlow.eRender:
                    soundChannel = SoundChannel.SC_SPEAKER;
                    break;

                case AudioDeviceDataFlow.eCapture:
                    soundChannel = SoundChannel.SC_MICROPHONE;
                    break;
            }

            return soundChannel;
        }

        /// <summary>  
        /// Updates the audio volume control list and registers <see cref="AudioPluginDeviceEventSink"/> as event sink.
        /// </summary>
        /// <seealso cref="ClearCOMEventSink"/>
        protected void UpdateAudioVolumeControlList()
        {
            UpdateAudioVolumeControlListInternal(true);
        }

        /// <summary>
        /// Returns speaker device description.
        /// </summary>
        protected IAudioVolumeControl GetSpeakerDeviceDescription()
        {
            lock (audioVolumeControlInfoDictSyncObj)
            {
                if (audioVolumeControlInfoDict.Count == 0)
                {
                    // The full update calls ClearCOMEventSink, which locks the same object again.
                    // That works because Monitor locks are reentrant on the same thread.
                    UpdateAudioVolumeControlListInternal(true);
                }

                // The first lookup uses whatever is already advised.
                var result = this.GetAudioVolumeControlByDataFlow(AudioDeviceDataFlow.eRender);
                if (result != null)
                {
                    return result;
                }

                // try again
                UpdateAudioVolumeControlListInternal(false);
                return this.GetAudioVolumeControlByDataFlow(AudioDeviceDataFlow.eRender);
            }
        }

        /// <summary>
        /// Returns capture device description.
        /// </summary>
        protected IAudioVolumeControl GetCaptureDeviceDescription()
        {
            lock (audioVolumeControlInfoDictSyncObj)
            {
                if (audioVolumeControlInfoDict.Count == 0)
                {
                    UpdateAudioVolumeControlListInternal(true);
                }

                var result = this.GetAudioVolumeControlByDataFlow(AudioDeviceDataFlow.eCapture);
                if (result != null)
                {
                    return result;
                }

                // try again
                UpdateAudioVolumeControlListInternal(false);
                return this.GetAudioVolumeControlByDataFlow(AudioDeviceDataFlow.eCapture);
            }
        }

        /// <summary>
        /// Called when the current audio mode is changed.
        /// </summary>
        protected virtual bool OnAudiomodeChanged(AudioMode oldVal, AudioMode newVal)
        {
            return false;
        }

        /// <summary>
        /// Called when the "open listening" feature is changed.
        /// </summary>
        protected virtual bool OnOpenListeningChanged(bool openListeningEnabled)
        {
            return false;
        }

        #endregion

        #region Private members

        /// <summary>
        /// Because the start value is AM_NONE, the first SetAudioMode with a real mode always
        /// reaches OnAudiomodeChanged.
        /// </summary>
        private AudioMode currentAudioMode = AudioMode.AM_NONE;
        private bool openListening;


        /// <summary>
        /// Guards the dictionary and the sink field. Nested locking on the same thread is expected.
        /// </summary>
        private object audioVolumeControlInfoDictSyncObj = new object();
        private Dictionary<Guid, AudioVolumeControlInfo> audioVolumeControlInfoDict
            = new Dictionary<Guid, AudioVolumeControlInfo>();
        private AudioPluginDeviceEventSink audioPluginEventSink;
        private bool disposed;

        /// <summary>
        /// One entry exists per advised control. The cookie and the connection point are kept so
        /// that ClearCOMEventSink can unadvise without looking the control up again.
        /// </summary>
        private sealed class AudioVolumeControlInfo
        {
            public int Cookie { get; set; }
            public IAudioVolumeControl AudioVolumeCtrlInterface { get; set; }
            public IConnectionPoint ConnectionPoint { get; set; }
        }


        /// <summary>
        /// Releases all volume control COM event sinks.
        /// </summary>
        private void ClearCOMEventSink()
        {
            lock (audioVolumeControlInfoDictSyncObj)
            {
                try
                {
                    foreach (var ctrlInfo in audioVolumeControlInfoDict.Values)
                    {
                        try
                        {
                            // A failing Unadvise is traced and the loop goes on, so the remaining
                            // connections are still released.
                            ctrlInfo.ConnectionPoint.Unadvise(ctrlInfo.Cookie);
                        }
                        catch (Exception ex)
                        {
                            AudioDeviceTracer.TraceException(ex);
                        }
                    }
                }
                finally
                {
                    // The finally always empties the dictionary and drops the sink, even if
                    // enumeration throws, so the next lookup starts a full rebuild.
                    audioVolumeControlInfoDict.Clear();
                    this.audioPluginEventSink = null;
                }
            }
        }

        /// <summary>
        /// Gets the IAudioVolumeControl instance by the specified AudioDataFlow value.
        /// </summary>
        /// <remarks>
        /// Caution! <see cref="audioVolumeControlInfoDictSyncObj"/> MUST be locked while using this method! 
        /// </remarks>
        private IAudioVolumeControl GetAudioVolumeControlByDataFlow(AudioDeviceDataFlow dataFlow)
        {
            IAudioVolumeControl result = null;

            // Callers already hold this lock, and re-entering it on the same thread does not
            // block.
            lock (audioVolumeControlInfoDictSyncObj)
            {
                // When several controls share a data flow, the first one in dictionary enumeration
                // order wins. That order is not defined by Dictionary.
                var found = audioVolumeControlInfoDict.Values.FirstOrDefault(
                    i => i.AudioVolumeCtrlInterface.DataFlow == dataFlow);

                if (found != null)
                {
                    result = found.AudioVolumeCtrlInterface;
                }
            }

            return result;
        }

        /// <summary>  
        /// Updates the audio volume control list and registers <see cref="AudioPluginDeviceEventSink"/> as event sink.
        /// </summary>
        /// <param name="clearList">
        /// If true all existing event sinks are disconnected - otherwise already attached sinks are skipped.
        /// </param>
        /// <seealso cref="ClearCOMEventSink"/>
        private void UpdateAudioVolumeControlListInternal(bool clearList)
        {
            // Clearing takes the lock on its own, before this method takes it. When called from
            // GetSoundChannelList or the device-description getters, the caller already holds the
            // reentrant lock, so clearing and refilling happen as one step for other threads.
            if (clearList)
            {
                ClearCOMEventSink();
            }

            lock (audioVolumeControlInfoDictSyncObj)
            {
                // One sink object serves all advised controls. ClearCOMEventSink drops it, so a
                // clearing update creates a fresh one.
                if (this.audioPluginEventSink == null)
                {
                    this.audioPluginEventSink = new AudioPluginDeviceEventSink();
                    this.audioPluginEventSink.AudioDevicePlugin = this;
                }

                var audioVolumeControls = GetAudioVolumeControlsByDevice(string.Empty);

                // Nothing is advised when no controls are found. The dictionary stays empty, so
                // the next lookup through GetSoundChannelList or the device-description getters
                // tries a full update again.
                if (audioVolumeControls.Count == 0)
                {
                    return;
                }

                // The connection point is looked up by the GUID of the event interface the sink
                // implements.
                var volumeEventGuid = typeof(_IAudioVolumeControlEvents).GUID;

                foreach (var audioVolumeControl in audioVolumeControls)
                {
                    try
                    {
                        // The device decides which endpoints it owns. An exception thrown by the
                        // override is caught below and skips only that control.
                        if (!this.IsChannelUsedByDevice(audioVolumeControl))
                        {
                            continue;
                        }

                        // On an incremental update, a control that already has a dictionary entry
                        // keeps its existing advise, so no second connection is made for the same
                        // GUID. On a clearing update the dictionary is empty here, so every
                        // matching control is advised again.
                        if (!clearList && audioVolumeControlInfoDict.ContainsKey(audioVolumeControl.GUID))
                        {
                            AudioDeviceTracer.Trace($"Audio volume control for \"{audioVolumeControl.FriendlyName}\", ID: {audioVolumeControl.GUID} already enabled -> skip");
                            continue;
                        }

                        AudioDeviceTracer.Trace($"Enabling event sink for audio volume control for \"{audioVolumeControl.FriendlyName}\", ID: {audioVolumeControl.GUID}");

                        // A control that is not a connection-point container yields null here. The
                        // next call then throws, the exception is traced below, and only that
                        // control is skipped.
                        var connectionPointContainer = audioVolumeControl as IConnectionPointContainer;
                        IConnectionPoint connectionPoint;
                        connectionPointContainer.FindConnectionPoint(ref volumeEventGuid, out connectionPoint);
                        int cookie;
                        // The cookie is the only handle Unadvise accepts, so it is kept together
                        // with the connection point in the dictionary entry.
                        connectionPoint.Advise(this.audioPluginEventSink, out cookie);

                        var info = new AudioVolumeControlInfo
                        {
                            AudioVolumeCtrlInterface = audioVolumeControl,
                            Cookie = cookie,
                            ConnectionPoint = connectionPoint
                        };

                        // The indexer keeps the last entry for a GUID instead of throwing on a
                        // duplicate key, as Add would.
                        audioVolumeControlInfoDict[audioVolumeControl.GUID] = info;
                    }
                    catch (Exception ex)
                    {
                        AudioDeviceTracer.TraceException(ex);
                    }
                }
            }
        }

        #endregion
    }


    /// <summary>
    /// A collection of audio plugin devices. Plugins of this type are located by IP-Terminal for Windows.
    /// </summary>
    [ComVisible(true)]
    [Guid("02007272-9EE3-4a29-BB30-7E577696D7D8")]
    [ClassInterface(ClassInterfaceType.None)]
    public abstract class AudioDeviceCollection : AudioDevicePluginTraceSink, IAudioDeviceCollection, System.Collections.IEnumerable
    {
        #region Public Properties

        /// <summary>
        /// Property Count
        /// </summary>
        /// <returns>Count of Devices contained in the collection.</returns>
        public abstract int Count { get; }

        /// <summary>
        /// Property PluginFriendlyName
        /// </summary>
        /// <returns>Plug-in friendly name.</returns>
        public abstract string PluginFriendlyName { get; }

        /// <summary>
        /// Property PluginVersion
        /// </summary>
        /// <returns>Plug-in version string.</returns>
        public abstract string PluginVersion { get; }

        #endregion

        #region Public methods

        /// <summary>
        /// Method GetEnumerator
        /// </summary>
        /// <returns>Enumerator for the devices.</returns>
        public abstract System.Collections.IEnumerator GetEnumerator();

        /// <summary>
        /// Method Initialize
        /// </summary>
        /// <param name="bstrRegKey">Registry key of Plug-in.</param>
        public abstract void Initialize(string bstrRegKey);

        /// <summary>
        /// Method Item
        /// </summary>
        /// <param name="index">Index of device to return.</param>
        /// <returns>Reference to device object.</returns>
        public abstract object Item(object index);

        /// <summary>
        /// Method UnInitialize
        /// </summary>
        public abstract void UnInitialize();

        #endregion

        #region Virtual methods to override

        /// <summary>
        /// Is called when device added - or removed
        /// </summary>
        public virtual void DeviceChangedEvent()
        {

        }

        #endregion
    }

    /// <summary>
    /// Predefined modes of operation. Each is one of the possible values.
    /// </summary>
    [Flags]
    public enum AudioModeField
    {
        /// <summary>
        /// None of the AudioModeField = just a placeholder for empty audio mode fields.
        /// </summary>
        None = 0,

        /// <summary>
        /// Handset value = 1 => audio device will be switched to Handset mode.
        /// </summary>
        Handset = 1,

        /// <summary>
        /// Headset value = 2 => audio device will be switched to Headset mode.
        /// </summary>
        Headset = 2,

        /// <summary>
        /// Handsfree value = 4 => audio device will be switched to Hands-Free mode.
        /// </summary>
        Handsfree = 4
    };

    /// <summary>
    /// Represents an event sink class for audio volume control events.
    /// </summary>
    /// <seealso cref="_IAudioVolumeControlEvents"/>
    [ComVisible(true)]
    [Guid("FC749084-0095-4d56-A740-38DCB0AB86F0")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AudioPluginDeviceEventSink : _IAudioVolumeControlEvents
    {
        #region Public properties

        /// <summary>
        /// Gets or sets the <see cref="AudioDevice"/> instance being called by the event sink.
        /// </summary>
        public AudioDevice AudioDevicePlugin
        {
            get
            {
                return audioDevicePlugin;
            }
            // Set by UpdateAudioVolumeControlListInternal when the shared sink is created.
            set
            {
                audioDevicePlugin = value;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// This method is called whenever a value of an audio volume control (such as microphone or speaker volume)
        /// has been changed.
        /// </summary>
        /// <param name="mute">
        /// if value != 0 device is muted - otherwise not 
        /// </param>
        /// <remarks>
        /// The first 7 parameters are just for informational purpose only.
        /// Please use <see cref="AudioDevicePluginTraceSink.OnTraceLine"/> for logging.
        /// </remarks>
        public void OnAudioVolumeEvent(string bstrFriendlyName, string bstrGUID, AudioDeviceFormFactor formFactor, AudioDeviceDataFlow dataFlow, byte volumePercent, float volume, int mute)
        {
            try
            {
                // Until UpdateAudioVolumeControlListInternal attaches a plugin, events are
                // ignored.
                if (audioDevicePlugin != null)
                {
                    audioDevicePlugin.OnAudioVolumeEventSinkVolumeEvent(
                        bstrFriendlyName,
                        bstrGUID,
                        formFactor,
                        dataFlow,
                        volumePercent,
                        volume,
                        mute);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are never passed back to the COM event source.
                AudioDeviceTracer.TraceException(ex);
            }
        }

        #endregion

        #region Private members

        private AudioDevice audioDevicePlugin;

        #endregion
    }

    /// <summary>
    /// Provides plugin-specific tracing which is visible within IP-Terminals debug-output.
    /// </summary>
    public class AudioDevicePluginTraceSink
    {
        #region Delegates

        /// <summary>
        /// Handler for the <see cref="OnTraceLine"/> event.
        /// </summary>
        public delegate void OnTraceLineHandler(string bstrLine);

        #endregion

        #region Events

        /// <summary>
        /// Occurs when a plugin trace message is to be displayed.
        /// </summary>
        public event OnTraceLineHandler OnTraceLine;

        #endregion

        #region Virtual methods

        /// <summary>
        /// Trace message.
        /// </summary>
        protected virtual void Trace(string msg)
        {
            // Each trace goes both to System.Diagnostics listeners and to OnTraceLine subscribers.
            AudioDeviceTracer.Trace(GetType(), msg, AudioDeviceTracer.TraceType.Info, this);

            // The line is formatted a second time, so subscribers get the same thread, type and
            // instance prefix as the listeners.
            var traceLine = AudioDeviceTracer.FormatTraceLine(GetType(), msg, this);
            FireOnTraceLine(traceLine);
        }

        /// <summary>
        /// Trace exception.
        /// </summary>
        protected virtual void TraceException(Exception ex)
        {
            AudioDeviceTracer.TraceException(ex);
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Handle a general <see cref="Exception"/> instance.
        /// </summary>
        protected void HandleGeneralException(Exception ex)
        {
            AudioDeviceTracer.TraceException(ex);
        }

        /// <summary>
        /// Handle a general <see cref="Exception"/> instance.
        /// </summary>
        protected void HandleGeneralException(Exception ex, AudioDeviceTracer.TraceType traceType)
        {
            AudioDeviceTracer.TraceException(ex, traceType);
        }

        /// <summary>
        /// Raises the <see cref="OnTraceLine"/> event.
        /// </summary>
        protected void FireOnTraceLine(string msg)
        {
            // Subscriber exceptions are logged as errors and swallowed, so tracing never throws
            // into plugin code.
            try
            {
                if (this.OnTraceLine != null)
                {
                    this.OnTraceLine(msg);
                }
            }
            catch (Exception ex)
            {
                // ignore exceptions from the event sink - but log it.
                AudioDeviceTracer.Trace(
                    $"Ignoring exception from event sink when firing OnTraceLine. (Exception was {ex.GetType()}, Message: {ex.Message})",
                    AudioDeviceTracer.TraceType.Error);
            }
        }

        #endregion
    }

    /// <summary>
    /// Provides an API for tracing SDK developers plugin.
    /// </summary>
    public static class AudioDeviceTracer
    {
        #region Public enums

        /// <summary>
        /// Specifies the traces levels.
        /// </summary>
        public enum TraceType
        {
            /// <summary>
            /// Informational message.
            /// </summary>
            Info = 0,

            /// <summary>
            /// Warning message.
            /// </summary>
            Warning = 1,

            /// <summary>
            /// Error/Exception message.
            /// </summary>
            Error = 2
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Formats the specified <see cref="Exception"/> instance for tracing.
        /// </summary>
        public static string[] FormatExceptionForTrace(Exception ex)
        {
            return FormatExceptionForTrace(ex, 0 /*No indentation*/);
        }

        /// <summary>
        /// Formats the specified <see cref="Exception"/> instance for tracing.
        /// </summary>
        public static string[] FormatExceptionForTrace(Exception ex, int indent)
        {
            // TraceException checks for this null and then writes nothing.
            if (ex == null)
            {
                return null;
            }

            // Each nesting level adds three spaces. For example, indent 2 gives 6 spaces.
            string indentString = new string(' ', indent * 3);
            var result = new List<string>();
            string header = $"*** EXCEPTION ({ex.GetType().Name}): {ex.Message}";

            result.Add(indentString + header);

            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                result.Add(indentString + "-------------------");
                result.Add(indentString + " Stacktrace");
                result.Add(indentString + "-------------------");
                // A multi-line stack trace stays one entry, so a single trace call carries several
                // lines.
                result.Add(indentString + ex.StackTrace);
            }

            if (ex.InnerException != null)
            {
                result.Add(indentString + "-------------------");
                result.Add(indentString + " Inner Exception");
                result.Add(indentString + "-------------------");
                // Recursion follows only the InnerException chain. For an AggregateException that
                // is just its first inner exception.
                result.AddRange(FormatExceptionForTrace(ex.InnerException, indent + 1));
            }


            return result.ToArray();
        }

        /// <summary>
        /// Writes a message to trace listeners.
        /// </summary>
        public static void Trace(string msg)
        {
            Trace(msg, TraceType.Info);
        }

        /// <summary>
        /// Writes a message to trace listeners with the specified <see cref="TraceType"/> settings.
        /// </summary>
        public static void Trace(string msg, TraceType traceType)
        {
            // No type and no instance are passed, so the line carries only the thread prefix, for
            // example "(7) msg".
            Trace(null, msg, traceType, null);
        }

        /// <summary>
        /// Writes a message to trace listeners.
        /// </summary>
        public static void Trace(Type sourceType, string msg, AudioDeviceTracer.TraceType traceType, object inst)
        {
            string traceMessage = FormatTraceLine(sourceType, msg, inst);

            try
            {
                switch (traceType)
                {
                    // Info and any undefined TraceType value are written as information.
                    case IpPbx.Client.AudioDevices.SDK.AudioDeviceTracer.TraceType.Info:
                    default:
                        System.Diagnostics.Trace.TraceInformation(traceMessage);
                        break;

                    case IpPbx.Client.AudioDevices.SDK.AudioDeviceTracer.TraceType.Warning:
                        System.Diagnostics.Trace.TraceWarning(traceMessage);
                        break;

                    case IpPbx.Client.AudioDevices.SDK.AudioDeviceTracer.TraceType.Error:
                        System.Diagnostics.Trace.TraceError(traceMessage);
                        break;
                }
            }
            catch (Exception traceEx)
            {
                // write exception to debug output
                System.Diagnostics.Debugger.Log(0, "Error", $"* (1) TRACE-EXCEPTION: {traceEx.Message} (Trace-Message was: \"{traceMessage}\"){Environment.NewLine}");
            }
        }

        /// <summary>
        /// Creates a formatted trace line.
        /// </summary>
        public static string FormatTraceLine(Type sourceType, string msg, object inst)
        {
            string sourceTypeText;

            if (sourceType == null)
            {
                sourceTypeText = string.Empty;
            }
            else
            {
                sourceTypeText = $"[{sourceType.ToString()}] ";
            }

            string instText;

            if (inst != null)
            {
                // RuntimeHelpers.GetHashCode bypasses any overridden GetHashCode. The value stays
                // the same for the object's lifetime but need not be unique.
                int hashCode = RuntimeHelpers.GetHashCode(inst);
                instText = $"(Inst: {hashCode}) ";
            }
            else
            {
                instText = string.Empty;
            }

            // Example: thread 7, type MyPlugin.Device, hash 4711 and message "Open()" give "(7)
            // [MyPlugin.Device] (Inst: 4711) Open()".
            return $"({Thread.CurrentThread.ManagedThreadId}) {sourceTypeText}{instText}{msg}";
        }

        /// <summary>
        /// Writes an <see cref="Exception"/> instance and all attached inner exceptions to trace listeners with a
        /// standard <see cref="TraceType"/> value of <see cref="TraceType.Error"/>.
        /// </summary>
        public static void TraceException(Exception ex)
        {
            TraceException(ex, TraceType.Error);
        }

        /// <summary>
        /// Writes an <see cref="Exception"/> instance and all attached inner exceptions to trace listeners with a
        /// specified <see cref="AudioDeviceTracer.TraceType"/> value.
        /// </summary>
        public static void TraceException(Exception ex, TraceType traceType)
        {
            var exLines = FormatExceptionForTrace(ex);

            if (exLines == null)
            {
                return;
            }

            foreach (var line in exLines)
            {
                // Each line is traced separately and gets its own thread prefix.
                Trace(line, traceType);
            }
        }

        #endregion
    }

    #endregion
}
