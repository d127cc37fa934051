namespace IpPbx.Client.AudioDevices.SDK
{
    using IpPbx.Client.AudioDevices.Com;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// Defines the <see cref="IAudioDevice" />
    /// </summary>
    [Guid("9FBA3216-90E1-48aa-8F1A-AECC45FDCF32")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(_IAudioDeviceEvents))]
    public abstract class AudioDevice : AudioDevicePluginTraceSink, IAudioDevice, IDisposable
    {
        #region Fields

        /// <summary>
        /// Guards the volume control dictionary and the event sink. It is taken by the volume event
        /// handler, by the list refresh, by GetSoundChannelList, by the speaker/capture getters and by
        /// ClearCOMEventSink.
        /// Monitors are re-entrant, so a getter that refreshes the list while holding this lock
        /// does not deadlock on the same thread.
        /// </summary>
        private readonly object audioVolumeControlInfoDictSyncObj = new();

        /// <summary>
        /// Keyed by volume control GUID. It holds only controls that IsChannelUsedByDevice accepted
        /// and whose event sink was advised. An empty dictionary makes the next query enumerate
        /// again. After Dispose(true) the field is null.
        /// </summary>
        private Dictionary<Guid, AudioVolumeControlInfo> audioVolumeControlInfoDict = new();

        /// <summary>
        /// SetAudioMode compares against this value, so a first request for AudiomodeNone counts as
        /// no change and returns 0.
        /// </summary>
        private AudioMode currentAudioMode = AudioMode.AudiomodeNone;

        private AudioPluginDeviceEventSink? audioPluginEventSink;

        private bool disposed;

        /// <summary>
        /// Starts false, so an initial SetOpenListening(0) returns 0 without calling
        /// OnOpenListeningChanged.
        /// </summary>
        private bool openListening;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioDevice"/> class.
        /// </summary>
        public AudioDevice()
        {
        }

        /// <summary>
        /// Deconstructs an instance of the <see cref="AudioDevice"/> class.
        /// </summary>
        ~AudioDevice()
        {
            /*
             * Do not re-create Dispose clean-up code here.
             * Calling Dispose(false) is optimal in terms of readability and maintainability.
             */
            this.Dispose(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the FriendlyName.
        /// </summary>
        public abstract string FriendlyName { get; }

        /// <summary>
        /// Gets or sets the CurrentAudioMode.
        /// </summary>
        public AudioMode CurrentAudioMode
        {
            get { return currentAudioMode; }
            // Assigning here never calls OnAudiomodeChanged; only the COM SetAudioMode path does.
            set { currentAudioMode = value; }
        }

        /// <summary>
        /// Gets the DefaultAudioMode.
        /// </summary>
        object IAudioDevice.DefaultAudioMode
        {
            get
            {
                // Passed as an array inside object so it crosses COM as a variant array. Modes
                // appear in the fixed order handset, headset, hands-free; e.g. Headset | Handsfree
                // (6) gives [AudiomodeHeadset, AudiomodeHandsfree]. None gives an empty array.
                return ConvertAudioModeFieldToAudioModes(PreferredAudioModes).ToArray();
            }
        }

        /// <summary>
        /// Gets the FirmwareVersion.
        /// </summary>
        string IAudioDevice.FirmwareVersion
        {
            get { return FirmwareVersion; }
        }

        /// <summary>
        /// Gets the IsOpen.
        /// </summary>
        int IAudioDevice.IsOpen
        {
            // COM callers get booleans as 1 or 0.
            get { return IsOpen ? 1 : 0; }
        }

        /// <summary>
        /// Gets the audio modes supported and preferred by this device.
        /// </summary>
        public abstract AudioModeField PreferredAudioModes { get; }

        /// <summary>
        /// Gets the supported audio modes.
        /// </summary>
        public abstract AudioModeField SupportedAudioModes { get; }

        /// <summary>
        /// Gets a value indicating whether the audio device is already open.
        /// </summary>
        public virtual bool IsOpen
        {
            // Derived devices that can be closed override this; by default a device always reports
            // open.
            get { return true; }
        }

        /// <summary>
        /// Gets the FirmwareVersion.
        /// </summary>
        public virtual string FirmwareVersion
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Gets the ProductID.
        /// </summary>
        public virtual uint ProductID
        {
            // Devices that do not override ProductID and VendorID report 0 for both.
            get { return 0; }
        }

        /// <summary>
        /// Gets the VendorID.
        /// </summary>
        public virtual uint VendorID
        {
            get { return 0; }
        }

        #endregion

        #region Public Events

        /// <summary> Event raised, when native audio path is enabled ("NullDevice") </summary>
        public event OnAudioEnabledHandler? OnAudioEnabled;

        /// <summary>
        /// Gets or sets the audio device has been detached / removed.
        /// </summary>
        public event OnDetachedHandler? OnDetached;

        /// <summary>
        /// Gets or sets the audio device has changed the headset state.
        /// </summary>
        public event OnHeadsetStateHandler? OnHeadsetState;

        /// <summary>
        /// Gets or sets the audio device has changed its hook state.
        /// </summary>
        public event OnHookHandler? OnHook;

        /// <summary>
        /// Gets or sets the audio device has changed its mute state.
        /// </summary>
        public event OnMuteHandler? OnMute;

        /// <summary>
        /// Gets or sets the audio device has re-initiated.
        /// </summary>
        public event OnReInitialisationHandler? OnReInitialisation;

        /// <summary>
        /// Gets or sets the audio device has changed its speaker state.
        /// </summary>
        public event OnSpeakerKeyHandler? OnSpeakerKey;

        /// <summary>
        /// Event raised when either speaker or capture volume has changed.
        /// </summary>
        public event OnVolumeHandler? OnVolume;

        /// <summary>
        /// Gets or sets the audio device has rejected the call.
        /// </summary>
        public event OnRejectCallHandler? OnRejectCall;

        #endregion

        #region IAudioDevice Members

        /// <summary>
        /// Returns the sound channel IDs of this device.
        /// </summary>
        /// <returns>Array of sound channel IDs; an empty array when none are available.</returns>
        object IAudioDevice.EnumSoundChannelIDs()
        {
            string[]? soundChannelIds = this.GetSoundChannelList();
            // GetSoundChannelList returns null after an error; COM callers get an empty array
            // instead, never null.
            if (soundChannelIds == null)
            {
                return new object[0];
            }

            return soundChannelIds;
        }

        /// <summary>
        /// Opens the audio device.
        /// </summary>
        void IAudioDevice.Open()
        {
            this.Open();
        }

        /// <summary>
        /// Sets the current audio mode of the handset.
        /// </summary>
        /// <param name="newVal">New audio mode.</param>
        /// <returns>1 when the device plug-in has set its audio mode, otherwise 0.</returns>
        int IAudioDevice.SetAudioMode(AudioMode newVal)
        {
            AudioMode oldMode = this.CurrentAudioMode;
            // The new mode is stored even when the plug-in does not accept it or the hook is never
            // called.
            this.CurrentAudioMode = newVal;
            // Short-circuit: when the mode is unchanged, OnAudiomodeChanged is not called and the
            // result is 0. Otherwise the result is 1 only if the override returns true.
            return oldMode != newVal && this.OnAudiomodeChanged(oldMode, this.CurrentAudioMode) ? 1 : 0;
        }

        /// <summary>
        /// Sets the displayed hook state.
        /// </summary>
        /// <param name="hookedOff">Non-zero when hooked off.</param>
        void IAudioDevice.SetDisplayHookState(int hookedOff)
        {
            this.SetHookedOff(GetBoolValue(hookedOff));
        }

        /// <summary>
        /// Sets the state of the audio link.
        /// </summary>
        /// <param name="open">Non-zero when the audio link shall be open.</param>
        void IAudioDevice.SetAudioLink(int open)
        {
            this.SetAudioLink(GetBoolValue(open));
        }

        /// <summary>
        /// Sets the displayed mute state.
        /// </summary>
        /// <param name="muted">Non-zero when muted.</param>
        void IAudioDevice.SetDisplayMuteState(int muted)
        {
            this.SetMuted(GetBoolValue(muted));
        }

        /// <summary>
        /// Activates the open listening mode on a device, i.e. speaker phone / hands-free.
        /// </summary>
        /// <param name="enabled">Non-zero to enable, zero to disable.</param>
        /// <returns>1 when the operation was successful, otherwise 0.</returns>
        int IAudioDevice.SetOpenListening(int enabled)
        {
            var oldVal = this.openListening;
            this.openListening = GetBoolValue(enabled);
            // Same rule as SetAudioMode: the flag is always stored, and 1 is returned only for an
            // actual change that OnOpenListeningChanged accepts.
            return oldVal != this.openListening && this.OnOpenListeningChanged(this.openListening) ? 1 : 0;
        }

        /// <summary>
        /// Starts the ringer.
        /// </summary>
        /// <param name="ringingDevice">Non-zero if source call has ringing line weight active.</param>
        /// <param name="silent">Non-zero when the ring tone shall not be played.</param>
        void IAudioDevice.StartRinger(int ringingDevice, int silent)
        {
            // The silent flag is inverted into "ringing"; e.g. StartRinger(1, 1) calls
            // SetRinger(false, true), so the ringing-device state is still passed on without a
            // tone.
            this.SetRinger(!GetBoolValue(silent), GetBoolValue(ringingDevice));
        }

        /// <summary>
        /// Stops the ringer.
        /// </summary>
        void IAudioDevice.StopRinger()
        {
            // Stopping clears both the tone and the ringing-device flag.
            this.SetRinger(false, false);
        }

        /// <summary>
        /// Determines whether the specified sound channel is supported for the specified audio mode.
        /// </summary>
        /// <param name="am">Audiomode to check.</param>
        /// <param name="sc">Sound channel to be checked.</param>
        /// <returns>1 if supported, otherwise 0.</returns>
        int IAudioDevice.GetIsSoundChannelSupported(AudioMode am, SoundChannel sc)
        {
            return this.IsSoundChannelSupported(am, sc) ? 1 : 0;
        }

        /// <summary>
        /// Checks if the audio device supports an audiomode.
        /// </summary>
        /// <param name="am">Audiomode to check.</param>
        /// <returns>1 if supported, otherwise 0.</returns>
        int IAudioDevice.GetIsAudiomodeSupported(AudioMode am)
        {
            return this.IsAudiomodeSupported(am) ? 1 : 0;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Gets the default volume level between 0 and 100.
        /// </summary>
        /// <param name="am">Audiomode this volume should apply for.</param>
        /// <param name="sc">Sound Channel this volume should apply for.</param>
        /// <returns>Default volume for the specified parameters.</returns>
        public abstract ushort GetDefaultVolume(AudioMode am, SoundChannel sc);

        /// <summary>
        /// Determines whether the specified sound channel is supported by the speaker or microphone for the specified audio mode.
        /// </summary>
        /// <param name="am">Audiomode to check.</param>
        /// <param name="sc">Sound channel to be checked.</param>
        /// <returns>True, if the channel is supported by this mode.</returns>
        public abstract bool IsSoundChannelSupported(AudioMode am, SoundChannel sc);

        /// <summary>
        /// Gets the sound channel identifier for the specified channel, as used by this platform.
        /// </summary>
        /// <param name="sc">Sound channel to be queried.</param>
        /// <returns>Sound channel ID for the for the specified channel.</returns>
        public abstract string GetSoundChannelID(SoundChannel sc);

        /// <summary>
        /// Determines whether the specified audio volume control device is attached to this audio plugin.
        /// </summary>
        /// <param name="ctrl">Audio volume control to be checked.</param>
        /// <returns>Returns true when the specified audio volume control device is used by this audio device plug-in (e.g. Headset, USB Audio or a third party audio device).</returns>
        public abstract bool IsChannelUsedByDevice(IAudioVolumeControl ctrl);

        /// <summary>
        /// Opens the the audio device.
        /// </summary>
        public virtual void Open()
        {
            this.Trace("AudioDevice: Open()");
        }

        /// <summary>
        /// Checks if the audio device supports an audiomode.
        /// </summary>
        /// <param name="am">Audiomode to check.</param>
        /// <returns>Returns true when the audio mode is supported.</returns>
        public virtual bool IsAudiomodeSupported(AudioMode am)
        {
            // Modes with no field value, such as AudiomodeNone, convert to None and so are never
            // supported.
            AudioModeField desiredAudioMode = ConvertAudioModeToAudioModeField(am);
            // A mode counts as supported when it is either preferred or supported.
            AudioModeField supportedAudioMode = this.PreferredAudioModes | this.SupportedAudioModes;
            return (desiredAudioMode & supportedAudioMode) != AudioModeField.None;
        }

        /// <summary>
        /// Sets volume level for the providen sound channel.
        /// </summary>
        /// <param name="sc">Sound channel to be set.</param>
        /// <param name="volume">Volume for this channel in percent.</param>
        public virtual void SetVolume(SoundChannel sc, ushort volume)
        {
            this.Trace($"SetVolume ({sc}, {volume})");

            try
            {
                IAudioVolumeControl? volumeCtrl = null;

                // Only the speaker and microphone channels map to a volume control; any other
                // channel leaves volumeCtrl null and the call does nothing.
                if (sc == SoundChannel.SoundChannelSpeaker)
                {
                    volumeCtrl = this.GetSpeakerDeviceDescription();
                }
                else if (sc == SoundChannel.SoundChannelMicrophone)
                {
                    volumeCtrl = this.GetCaptureDeviceDescription();
                }

                if (volumeCtrl != null)
                {
                    // Convert.ToByte throws OverflowException for values above 255. The catch
                    // below traces it, and no control is changed.
                    volumeCtrl.VolumePercent = Convert.ToByte(volume);
                }
            }
            catch (Exception ex)
            {
                this.HandleGeneralException(ex);
            }
        }

        /// <summary>
        /// Returns a list of supported Sound Channel IDs.
        /// </summary>
        /// <returns>sound channel IDs; <see langword="null"/> when an error occurred.</returns>
        public virtual string[]? GetSoundChannelList()
        {
            try
            {
                lock (this.audioVolumeControlInfoDictSyncObj)
                {
                    // With no matching controls the dictionary stays empty, so every call
                    // enumerates and advises again.
                    if (this.audioVolumeControlInfoDict.Count == 0)
                    {
                        this.UpdateAudioVolumeControlList();
                    }

                    var soundChannelIds = new List<string>();

                    foreach (AudioVolumeControlInfo volumeCtrlInfo in this.audioVolumeControlInfoDict.Values)
                    {
                        // IDs use Guid.ToString() in the default hyphenated form, 36 characters,
                        // in dictionary enumeration order.
                        soundChannelIds.Add(FormatGuidForLineMgr(volumeCtrlInfo.AudioVolumeCtrlInterface.GUID));
                    }

                    return soundChannelIds.ToArray();
                }
            }
            catch (Exception ex)
            {
                this.HandleGeneralException(ex);
            }

            // Any failure, including in the refresh, ends here with null; EnumSoundChannelIDs
            // turns that into an empty array.
            return null;
        }

        /// <summary>
        /// Returns the number of DMA buffers needed for sufficient streaming.
        /// </summary>
        /// <param name="am">Queried audiomode.</param>
        /// <param name="sc">Queried sound channel.</param>
        /// <returns>Number of buffers needed.</returns>
        public virtual int GetMediaBufferCount(AudioMode am, SoundChannel sc)
        {
            this.Trace($"GetMediaBufferCount (am: {am}, sc: {sc})");

            // The default is three buffers for every mode and channel; devices override this when
            // they need more.
            return 3;
        }

        /// <summary>
        /// Sets hook state for the handset.
        /// </summary>
        /// <param name="hookedOff">Parameter to indicate whether hook is on or off.</param>
        public virtual void SetHookedOff(bool hookedOff)
        {
        }

        /// <summary>
        /// Sets states of the audio link: Either open (enabled) or closed.
        /// </summary>
        /// <param name="open">Parameter to indicate whether the audio link shall be open.</param>
        public virtual void SetAudioLink(bool open)
        {
        }

        /// <summary>
        /// Sets the mute state of the handset.
        /// </summary>
        /// <param name="muted">if audio device should set mute state to "muted" pass true; to unmute pass false.</param>
        public virtual void SetMuted(bool muted)
        {
        }

        /// <summary>
        /// Sets the audio device to ringing mode, where the ring tone is played.
        /// </summary>
        /// <param name="ringing">Ring tone on or off.</param>
        /// <param name="isRingingDevice">If source call has ringing line weight active, then true; else false.</param>
        public virtual void SetRinger(bool ringing, bool isRingingDevice)
        {
        }

        /// <summary>
        /// Shuts down the audio device.
        /// </summary>
        public virtual void Close()
        {
            this.Trace("AudioDevice: Close()");
        }

        /// <summary>
        /// Sets the text to be displayed on this device.
        /// </summary>
        /// <param name="bstrCallerInfo">Text to be displayed, e.g. caller info for external audio devices.</param>
        public virtual void SetDisplayCallerInfo(string bstrCallerInfo)
        {
        }

        /// <summary>
        /// Queries software echo cancellation.
        /// </summary>
        /// <param name="sc">Queried sound channel.</param>
        /// <returns>1: Use software EC; 0: Do not use.</returns>
        public virtual int UseSoftwareEchoCancellation(SoundChannel sc)
        {
            return 0;
        }

        /// <summary>
        /// Queries software echo cancellation.
        /// </summary>
        /// <param name="am">Queried audiomode.</param>
        /// <returns>1: Use software EC, 0: Do not use.</returns>
        public virtual int UseSoftwareEC(AudioMode am)
        {
            return 0;
        }

        /// <summary>
        /// Query delay for audio echo cancellation.
        /// </summary>
        /// <param name="am">Queried audio mode.</param>
        /// <returns>Echo Cancellation Delay</returns>
        public virtual int InitialDelayEC(AudioMode am)
        {
            return -1;
        }

        /// <summary>
        /// Returns gain which shall be added to recordings in order to play back recordings equally loudly in the different audiomodes.
        /// </summary>
        /// <returns>Volume correction for play file (Default: 0 dB).</returns>
        public virtual int PlayfileVolumeCorrection()
        {
            return 0;
        }

        /// <summary>
        /// Enabled the voicemail indicator of the handset.
        /// </summary>
        /// <param name="newVoicemail">Indicator.</param>
        public virtual void SetVoicemailIndicator(int newVoicemail)
        {
        }

        /// <summary>
        /// Gets the sampling rate of the handset.
        /// </summary>
        /// <returns>Returns the supported Hertz.</returns>
        public virtual int GetPreferredSampleRate()
        {
            // The default is 8000 Hz unless a device overrides it.
            return 8000;
        }

        /// <summary>
        /// Handles a volume event reported by an audio volume control and fires <see cref="OnVolume"/> for controls used by this device.
        /// </summary>
        /// <param name="bstrFriendlyName">Name of device.</param>
        /// <param name="bstrGUID">Device Identifier.</param>
        /// <param name="formFactor">Device form factor.</param>
        /// <param name="dataFlow">Data flow direction.</param>
        /// <param name="volumePercent">Volume level.</param>
        /// <param name="volume">Volume scalar.</param>
        /// <param name="mute">Determines whether the device is muted; 0 = not muted.</param>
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
                // Data flows other than render and capture map to the speaker channel.
                SoundChannel sc = this.GetSoundChannelByDataFlow(bstrFriendlyName, bstrGUID, dataFlow);
                // A malformed GUID string throws FormatException here; the catch below traces it
                // and no event is fired.
                var avcGuid = new Guid(bstrGUID);

                // Events are forwarded only for controls this device advised; all others are
                // dropped. OnVolume handlers run while this lock is held.
                lock (this.audioVolumeControlInfoDictSyncObj)
                {
                    if (this.audioVolumeControlInfoDict.ContainsKey(avcGuid))
                    {
                        this.FireOnVolume(sc, volumePercent, AudioLevelPercentType.AudioLevelPercent);
                    }
                }
            }
            catch (Exception ex)
            {
                this.HandleGeneralException(ex);
            }
        }

        /// <summary>
        /// Frees up all resources associated with this object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Managed clean-up has already run, so the finalizer must not run it again.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Converts an AudioModeField to a list of AudioMode.
        /// </summary>
        /// <param name="audiomodeField">Flags to be converted.</param>
        /// <returns>List of audiomodes the flags represent.</returns>
        protected static List<AudioMode> ConvertAudioModeFieldToAudioModes(AudioModeField audiomodeField)
        {
            var audioModeList = new List<AudioMode>();

            // Flags are tested independently, so combined values yield several modes in this fixed
            // order.
            if (audiomodeField.HasFlag(AudioModeField.Handset))
            {
                audioModeList.Add(AudioMode.AudiomodeNativehs);
            }

            if (audiomodeField.HasFlag(AudioModeField.Headset))
            {
                audioModeList.Add(AudioMode.AudiomodeHeadset);
            }

            if (audiomodeField.HasFlag(AudioModeField.Handsfree))
            {
                audioModeList.Add(AudioMode.AudiomodeHandsfree);
            }

            return audioModeList;
        }

        /// <summary>
        /// Converts an AudioMode to its equivalent AudioModeField.
        /// </summary>
        /// <param name="am">Audiomode to be converted.</param>
        /// <returns>Audiomode as AudioModeField</returns>
        protected static AudioModeField ConvertAudioModeToAudioModeField(AudioMode am)
        {
            AudioModeField desiredAudioMode = AudioModeField.None;
            // Modes without a case, such as AudiomodeNone, return None.
            switch (am)
            {
                case AudioMode.AudiomodeNativehs:
                    desiredAudioMode = AudioModeField.Handset;
                    break;

                case AudioMode.AudiomodeHandsfree:
                    desiredAudioMode = AudioModeField.Handsfree;
                    break;

                case AudioMode.AudiomodeHeadset:
                    desiredAudioMode = AudioModeField.Headset;
                    break;
            }

            return desiredAudioMode;
        }

        /// <summary>
        /// Converts a Guid to a string.
        /// </summary>
        /// <param name="guid">Guid to be converted.</param>
        /// <returns>A well formed string representing a GUID, as result of its ToString().</returns>
        protected static string FormatGuidForLineMgr(Guid guid)
        {
            return guid.ToString();
        }

        /// <summary>
        /// Returns List of AudioVolumeControls.
        /// </summary>
        /// <returns>List of AudioVolumeControls.</returns>
        /// <param name="name">FriendlyName of the device.</param>
        protected static List<IAudioVolumeControl> GetAudioVolumeControlsByDevice(string name)
        {
            var avcList = new List<IAudioVolumeControl>();
            IAudioVolumeControlCollection avcCollection = new AudioVolumeControlCollection();

            try
            {
                avcCollection.Initialize(name);

                // This inner try makes sure UnInitialize runs once Initialize has succeeded, even
                // if enumeration throws. If Initialize itself throws, UnInitialize is not called.
                try
                {
                    if (avcCollection.Count > 0)
                    {
                        // Count is read again on every pass of the loop.
                        for (int i = 0; i < avcCollection.Count; i++)
                        {
                            var avc = avcCollection.GetAudioVolumeControl((uint)i) as IAudioVolumeControl;
                            if (avc is not null)
                            {
                                if (!avc.GUID.Equals(Guid.Empty))
                                {
                                    avcList.Add(avc);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    avcCollection.UnInitialize();
                }
            }
            catch (Exception ex)
            {
                // The exception is only traced. Controls collected before the failure are still
                // returned, so the list can be partial.
                AudioDeviceTracer.TraceException(ex);
            }
            finally
            {
                avcCollection = null!;
            }

            return avcList;
        }

        /// <summary>
        /// Gets bool value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Returns whether the value is not zero.</returns>
        protected static bool GetBoolValue(int value)
        {
            return value != 0;
        }

        /// <summary>
        /// Free allocated resources.
        /// </summary>
        /// <param name="disposing">Frees all resources when `true`.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls, including the finalizer after an explicit Dispose, do nothing.
            if (!this.disposed)
            {
                // COM connections are unadvised only on explicit Dispose. The finalizer path
                // touches no other objects, because they may already have been finalized.
                if (disposing)
                {
                    try
                    {
                        this.ClearCOMEventSink();
                    }
                    catch (Exception)
                    {
                        // Prevent unhandled exceptoins being thrown
                        // from this dispose method
                    }
                    finally
                    {
                        // The null marks the object as disposed; ClearCOMEventSink checks for it
                        // and returns early.
                        this.audioVolumeControlInfoDict = null!;
                    }
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Fires an event when the hook state has changed.
        /// </summary>
        /// <param name="hookOff">Hook state to be indicated (1 as off-hook, 0 for on-hook).</param>
        /// <param name="mode">Currently active audiomode.</param>
        protected void FireOnHook(int hookOff, AudioMode mode)
        {
            // The trace is written even when no handler is attached. Handler exceptions in these
            // Fire methods are not caught and reach the caller.
            this.Trace($"  -> firing OnHook ({hookOff}, {mode})");

            if (this.OnHook != null)
            {
                this.OnHook(hookOff, mode);
            }
        }

        /// <summary>
        /// Fires an event when the mute state has changed.
        /// </summary>
        /// <param name="mute">Mute state to be indicated (1 as enabled, 0 for disabled).</param>
        protected void FireOnMute(int mute)
        {
            this.Trace($"  -> firing OnMute ({mute})");

            if (this.OnMute != null)
            {
                this.OnMute(mute);
            }
        }

        /// <summary>
        /// Fires an event when the audio path is enabled and connected to the audio card.
        /// </summary>
        /// <param name="audioEnabled">State to be indicated (1 as enabled, 0 for disabled).</param>
        protected void FireOnAudioEnabled(int audioEnabled)
        {
            this.Trace("  -> firing OnAudioEnabled");

            if (this.OnAudioEnabled != null)
            {
                this.OnAudioEnabled(audioEnabled);
            }
        }

        /// <summary>
        /// Fires an event when the audio device has been detached or unplugged.
        /// </summary>
        protected void FireOnDetached()
        {
            this.Trace("  -> firing OnDetached");

            if (this.OnDetached != null)
            {
                this.OnDetached();
            }
        }

        /// <summary>
        /// Fires an event when the audio device has changed the headset state.
        /// </summary>
        /// <param name="weared">State to be indicated.</param>
        protected void FireOnHeadsetState(int weared)
        {
            this.Trace("  -> firing OnHeadsetState");

            if (this.OnHeadsetState != null)
            {
                this.OnHeadsetState(weared);
            }
        }

        /// <summary>
        /// Fires an event when the audio device has re-initialized.
        /// </summary>
        protected void FireOnReInitialisation()
        {
            this.Trace("  -> firing OnReInitialisation");

            if (this.OnReInitialisation != null)
            {
                this.OnReInitialisation();
            }
        }

        /// <summary>
        /// Fires an event when the audio device receives an event from the speaker key.
        /// </summary>
        /// <param name="down">State to be indicated.</param>
        protected void FireOnSpeakerKey(int down)
        {
            this.Trace($"  -> firing OnSpeakerKey ({down})");

            if (this.OnSpeakerKey != null)
            {
                this.OnSpeakerKey(down);
            }
        }

        /// <summary>
        /// <see cref="OnVolumeHandler"/> is fired when this audio device regulates its volume up or down. The parameter <paramref name="level"/> is interpreted as <paramref name="audioLevelPercentType"/>.
        /// </summary>
        /// <param name="channel">Affected channel.</param>
        /// <param name="level">Audio level.  Interpretation depends on <paramref name="audioLevelPercentType"/>.</param>
        /// <param name="audioLevelPercentType">Indicates the unit of the specified <paramref name="level"/>.</param>
        protected void FireOnVolume(SoundChannel channel, short level, AudioLevelPercentType audioLevelPercentType)
        {
            this.Trace($"  -> firing OnVolume ({channel}, {level}, {audioLevelPercentType})");

            if (this.OnVolume != null)
            {
                this.OnVolume(channel, level, audioLevelPercentType);
            }
        }

        /// <summary>
        /// Fires an event when an incoming call has been rejected.
        /// </summary>
        protected void FireOnRejectCall()
        {
            this.Trace("  -> firing OnRejectCall");

            if (this.OnRejectCall != null)
            {
                this.OnRejectCall();
            }
        }

        /// <summary>
        /// Converts the Data Flow to an SoundChannel.
        /// </summary>
        /// <param name="bstrFriendlyName">FriendlyName.</param>
        /// <param name="bstrGUID">GUID.</param>
        /// <param name="dataFlow">DataFlow.</param>
        /// <returns>Returns the SoundChannel.</returns>
        protected virtual SoundChannel GetSoundChannelByDataFlow(string bstrFriendlyName, string bstrGUID, AudioDeviceDataFlow dataFlow)
        {
            /*
             * https://docs.microsoft.com/en-us/windows/win32/api/mmdeviceapi/ne-mmdeviceapi-edataflow
             *
             * typedef enum {
             *   eRender,
             *   eCapture,
             *   eAll,
             *   EDataFlow_enum_count
             * } EDataFlow;
             *
             * | Value          | Meaning                                                                                                                                  |
             * |----------------|------------------------------------------------------------------------------------------------------------------------------------------|
             * | **eRender**    | Audio rendering stream. Audio data flows from the application to the audio endpoint device, which renders the stream.                    |
             * | **eCapture**   | Audio capture stream. Audio data flows from the audio endpoint device, which captures the stream, to the application.                   |
             * | **eAll**       | Audio rendering or capture stream. Audio data can flow either from the application to the audio endpoint device, or from the audio      |
             * |                | endpoint device to the application.                                                                                                      |
             * | **EDataFlow_enum_count**                                                                                                                                  |
             */

            var sc = SoundChannel.SoundChannelSpeaker;

            // eAll and any other value keep the speaker default set above.
            switch (dataFlow)
            {
                case AudioDeviceDataFlow.AudioDeviceRender:
                    sc = SoundChannel.SoundChannelSpeaker;
                    break;

                case AudioDeviceDataFlow.AudioDeviceCapture:
                    sc = SoundChannel.SoundChannelMicrophone;
                    break;
            }

            return sc;
        }

        /// <summary>
        /// Updates the list of audio volume controls.
        /// </summary>
        protected void UpdateAudioVolumeControlList()
        {
            // Make sure to clear the sink
            this.ClearCOMEventSink();

            // Old connections are unadvised before this lock is taken; ClearCOMEventSink takes the
            // same lock itself. One new sink is shared by all controls advised below.
            lock (this.audioVolumeControlInfoDictSyncObj)
            {
                // Create sink object
                this.audioPluginEventSink = new AudioPluginDeviceEventSink();

                // Clear previous dictionary content
                this.audioVolumeControlInfoDict.Clear();

                // Get audio volume control list
                List<IAudioVolumeControl> avcList = GetAudioVolumeControlsByDevice(string.Empty);
                // With no controls, the dictionary stays empty and the new sink never gets a
                // device assigned.
                if (avcList.Count > 0)
                {
                    // Get GUID for AudioVolumeControlEvents Interface
                    Guid ifaceGUID = typeof(_IAudioVolumeControlEvents).GUID;

                    /*
                     * Ref Cookie
                     *
                     * A cookie is used in COM to store information about a connection in an object.
                     *
                     * Most COM objects can have multiple connections. Each of those connections has an information ID (cookie) associated with it.
                     * The cookie is a non-zero value if the call succeeds.
                     *
                     * To make a callback, the object can use the same cookie to retrieve the same sink interface from the client.
                     * The client can reuse the same sink interface for different cookies. Use this cookie to unadvise a previously established connection.
                     */
                    int refCookie;

                    // Loop through all audio volume controls
                    foreach (var avc in avcList)
                    {
                        try
                        {
                            // Unused controls are skipped before any connection is made, so they
                            // never receive the sink.
                            if (!this.IsChannelUsedByDevice(avc))
                            {
                                // Audio volume control is not used
                                // by this audio device plug-in. skip it!
                                continue;
                            }

                            var avcFriendlyName = avc.FriendlyName;
                            var avcGuid = avc.GUID;

                            AudioDeviceTracer.Trace($"Enabling event sink for audio volume control for \"{avcFriendlyName}\", ID: {avcGuid}");

                            // Get connection point container, this will be used later for advising the event sink...
                            var cpc = (avc as IConnectionPointContainer)!;

                            IConnectionPoint connectionPoint;
                            // A control without this connection point throws here. The catch below
                            // traces it and skips only that control; the loop goes on.
                            cpc.FindConnectionPoint(ref ifaceGUID, out connectionPoint);

                            /*
                             * Here use a cookie governed from AudioVolumeControlEvents class, the audio device event sink class object.
                             */
                            connectionPoint.Advise(this.audioPluginEventSink, out refCookie);

                            // The indexer is used so that a repeated GUID replaces the earlier
                            // entry instead of throwing.
                            this.audioVolumeControlInfoDict[avcGuid] = new AudioVolumeControlInfo()
                            {
                                AudioVolumeCtrlInterface = avc,
                                Cookie = refCookie,
                                ConnectionPoint = connectionPoint
                            };
                        }
                        catch (Exception ex)
                        {
                            // Can't advise event sink.
                            AudioDeviceTracer.TraceException(ex);
                        }
                    }

                    // The device is attached only after all connections are advised. Volume events
                    // that arrive during the loop are dropped by the sink's null check.
                    this.audioPluginEventSink.AudioDevicePlugin = this;
                }
            }
        }

        /// <summary>
        /// Gets the SpeakerDeviceDescription.
        /// </summary>
        /// <returns>Returns the <see cref="IAudioVolumeControl"/> of the SpeakerDeviceDescription.</returns>
        protected IAudioVolumeControl? GetSpeakerDeviceDescription()
        {
            IAudioVolumeControl? avc = null;

            lock (this.audioVolumeControlInfoDictSyncObj)
            {
                // A lazy refresh that runs on first use or after every earlier attempt found
                // nothing.
                if (this.audioVolumeControlInfoDict.Count == 0)
                {
                    this.UpdateAudioVolumeControlList();
                }

                // With several render controls, the one returned depends on dictionary enumeration
                // order, which is not specified.
                var avcInfo = this.audioVolumeControlInfoDict.Values.FirstOrDefault(i => i.AudioVolumeCtrlInterface.DataFlow == AudioDeviceDataFlow.AudioDeviceRender);
                if (avcInfo != null)
                {
                    avc = avcInfo.AudioVolumeCtrlInterface;
                }
            }

            return avc;
        }

        /// <summary>
        /// Get capture device information.
        /// </summary>
        /// <returns>Returns the <see cref="IAudioVolumeControl"/> of the CaptureDeviceDescription.</returns>
        protected IAudioVolumeControl? GetCaptureDeviceDescription()
        {
            IAudioVolumeControl? avc = null;

            lock (this.audioVolumeControlInfoDictSyncObj)
            {
                if (this.audioVolumeControlInfoDict.Count == 0)
                {
                    this.UpdateAudioVolumeControlList();
                }

                // With several capture controls, the one returned depends on dictionary
                // enumeration order, which is not specified.
                var avcInfo = this.audioVolumeControlInfoDict.Values.FirstOrDefault(i => i.AudioVolumeCtrlInterface.DataFlow == AudioDeviceDataFlow.AudioDeviceCapture);
                if (avcInfo != null)
                {
                    avc = avcInfo.AudioVolumeCtrlInterface;
                }
            }

            return avc;
        }

        /// <summary>
        /// Informs the audio device plugin about a change of the audio mode.
        /// </summary>
        /// <param name="oldVal">Previous audio mode.</param>
        /// <param name="newVal">New audio mode.</param>
        /// <returns>Returns true when the device plug-in has set its audio mode.</returns>
        protected virtual bool OnAudiomodeChanged(AudioMode oldVal, AudioMode newVal)
        {
            // By default the change is not taken, so SetAudioMode reports 0 unless a device
            // overrides this.
            return false;
        }

        /// <summary>
        /// Handles changes of the open listening flag.
        /// </summary>
        /// <param name="openListeningEnabled"><see langword="true"/> if opening listening flag has been changed to true; <see langword="false"/> if changed to false.</param>
        /// <returns>Returns <see langword="true"/> when the operation was successful, otherwise <see langword="false"/>.</returns>
        protected virtual bool OnOpenListeningChanged(bool openListeningEnabled)
        {
            // By default the change is not taken, so SetOpenListening reports 0 unless a device
            // overrides this.
            return false;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Clear all COM event sinks.
        /// </summary>
        private void ClearCOMEventSink()
        {
            // Clear old event sinks
            if (this.audioVolumeControlInfoDict == null)
            {
                // The dictionary is null after Dispose(true). The check is repeated inside the
                // lock for calls that race with disposal.
                return;
            }

            lock (this.audioVolumeControlInfoDictSyncObj)
            {
                if (this.audioVolumeControlInfoDict == null)
                {
                    return;
                }

                try
                {
                    foreach (AudioVolumeControlInfo audioVolumeControlInfo in this.audioVolumeControlInfoDict.Values)
                    {
                        try
                        {
                            // Each unadvise has its own try, so one failing connection does not
                            // keep the others connected.
                            audioVolumeControlInfo.ConnectionPoint.Unadvise(audioVolumeControlInfo.Cookie);
                        }
                        catch (Exception ex)
                        {
                            AudioDeviceTracer.TraceException(ex);
                        }
                    }
                }
                finally
                {
                    // Runs even if enumeration fails, so no stale entries survive and the next
                    // query refreshes the list.
                    this.audioVolumeControlInfoDict.Clear();
                    this.audioPluginEventSink = null;
                }
            }
        }

        /// <summary>
        /// Defines the <see cref="OnAudioEnabledHandler" />.
        /// </summary>
        /// <param name="bAudioEnabled">Determines whether the audio is enabled.</param>
        public delegate void OnAudioEnabledHandler(int bAudioEnabled);

        /// <summary>
        /// Defines the <see cref="OnDetachedHandler" />.
        /// </summary>
        public delegate void OnDetachedHandler();

        /// <summary>
        /// Defines the <see cref="OnHeadsetStateHandler" />.
        /// </summary>
        /// <param name="bWeared">Determines whether the headset mode is active.</param>
        public delegate void OnHeadsetStateHandler(int bWeared);

        /// <summary>
        /// Defines the <see cref="OnHookHandler" />.
        /// </summary>
        /// <param name="hookOff">Hook off state (true) or on-hook (false).</param>
        /// <param name="mode">Current audiomode.</param>
        public delegate void OnHookHandler(int hookOff, AudioMode mode);

        /// <summary>
        /// Defines the <see cref="OnMuteHandler" />.
        /// </summary>
        /// <param name="mute">When true than mute is enabled; true otherwise.</param>
        public delegate void OnMuteHandler(int mute);

        /// <summary>
        /// Defines the <see cref="OnReInitialisationHandler" />.
        /// </summary>
        public delegate void OnReInitialisationHandler();

        /// <summary>
        /// Defines the <see cref="OnRejectCallHandler" />.
        ///
        /// Fired when the audio device rejects an incoming call.
        /// </summary>
        public delegate void OnRejectCallHandler();

        /// <summary>
        /// Defines the <see cref="OnSpeakerKeyHandler" />.
        /// </summary>
        /// <param name="bDown">Defines whether it is a down-key, otherwise up key.</param>
        public delegate void OnSpeakerKeyHandler(int bDown);

        /// <summary>
        /// Defines the <see cref="OnVolumeHandler" />.
        /// </summary>
        /// <param name="channel">Affected channel.</param>
        /// <param name="Level">Audio level; Interpretation depends on AudioLevelPercentType.</param>
        /// <param name="AudioLevelPercentType">Indicates the unit of the specified Level.</param>
        public delegate void OnVolumeHandler(SoundChannel channel, short Level, AudioLevelPercentType AudioLevelPercentType);

        /// <summary>
        /// Defines the <see cref="AudioVolumeControlInfo" />.
        /// </summary>
        private sealed class AudioVolumeControlInfo
        {
            #region Properties

            /// <summary>
            /// Gets or sets the Cookie.
            /// </summary>
            public int Cookie { get; set; }

            /// <summary>
            /// Gets or sets the AudioVolumeCtrlInterface.
            /// </summary>
            public IAudioVolumeControl AudioVolumeCtrlInterface { get; set; } = null!;

            /// <summary>
            /// Gets or sets the ConnectionPoint.
            /// </summary>
            public IConnectionPoint ConnectionPoint { get; set; } = null!;

            #endregion
        }

        #endregion
    }
}
