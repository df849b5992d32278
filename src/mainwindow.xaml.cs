using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Media;
namespace MSeriesControllerGUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        const int WM_SYSCOMMAND = 0x112;
        const int MF_STRING = 0x0;
        const int MF_BYPOSITION = 0x400;
        const int MF_SEPARATOR = 0x800;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InsertMenu(IntPtr hMenu, int uPosition, int uFlags, int uIDNewItem, string lpNewItem);

        private int SYSMENU_DIAGNOSTICS_ID = 1;

        private List<uint> sampleRateList = new List<uint>();
        /// <summary>
        /// Order matters: indices 0-1, 2-3 and 4-5 select the 1x, 2x and 4x buffer size lists in
        /// bufferSizeListToBeUsedAtThisSampleRateIndex.
        /// </summary>
        private readonly UInt32[] Possible_Sample_Rates = {44100, 48000, 88200, 96000, 176400, 192000};

        public DeviceDescription connectedDeviceDescription {get;set;} = new DeviceDescription();

        private readonly UInt32[] Possible_Audio_Buffer_Sizes_At_1x = {16, 32, 64, 128, 256, 512, 1024, 2048, 4096};
        private List<uint> audioBufferSizeListAt1x = new List<uint>();

        private List<uint> audioBufferSizeListAt2x = new List<uint>();
        private readonly UInt32[] Possible_Audio_Buffer_Sizes_At_2x = { 32, 64, 128, 256, 512, 1024, 2048, 4096 };

        private List<uint> audioBufferSizeListAt4x = new List<uint>();
        private readonly UInt32[] Possible_Audio_Buffer_Sizes_At_4x = { 64, 128, 256, 512, 1024, 2048, 4096 };

        private List<uint> currentlyUsedAudioBufferSizeList;
        private List<uint> waveInList = new List<uint>();

        private bool fUpdatingUIFromCode;

        private MSeriesDLLWrapper mSeriesDLLWrapper;
        private TaskbarIcon taskbarIcon;

        private System.Timers.Timer diagnosticsTimer;
        private int dpcLatencyMax;      // worst case DPC latency, across all devices
        private int dpcLatencyWorst;    // worst case DPC latency for the "downstream port"


        // local copy of sample rate, buffer size (for Pro Control diagnostics)
        private uint curSampleRate;
        private uint curBufferSize;

        // colors for the diagnostics timer checking the buffer size versus latency (to indicate "under-provisioning" by the host)
        private Brush bufferSizeOK;
        private Brush bufferSizeNotOK;

        public MainWindow()
        {
            this.InitializeComponent();
            mSeriesDLLWrapper = new MSeriesDLLWrapper();
            taskbarIcon = new TaskbarIcon(this);

            // initialize list of audio engine errors from driver
            aeErrs = new SortedDictionary<UInt32, DateTime>();
            aeErrTimes = new SortedDictionary<UInt32, int>();

            // initialize diagnostics values
            curSampleRate = 48000;
            curBufferSize = 128;

            // Init runs first; the callback registration and every query below talk to the DLL.
            Console.WriteLine("C DLL constructor returned code "+(MSeriesDLLWrapper.MSeriesInit()));
            mSeriesDLLWrapper.permanentlyStoreCallbackFunctionAndRegisterItWithDLL(callbackFunctionForCDllToCall);

            autoOpen.IsChecked = MSeriesControllerGUI.Properties.Settings.Default.autoLaunch;

            // set this variable to false so we always over-ride the hardware value at program start up
            useLowestLatencySafetyOffsets.IsChecked = false;

            // set up colors for the buffer size indicator in the diagnostics window (indicates that the current buffer size setting is too low)
            bufferSizeOK = new SolidColorBrush(Color.FromRgb(31, 31, 31));
            bufferSizeNotOK = new SolidColorBrush(Color.FromRgb(255, 200, 0));

            // the diagnostics window takes up space inside the main window (drawn using a very translucent gradient, so the controls are still visible)
            // it's off by default
            diagnosticsParent.Visibility = System.Windows.Visibility.Collapsed;

            SetUpOurUIElements();

            this.Activated += new EventHandler(uponWindowActivation);
            taskbarIcon.setUpTrayNotifyIconElements();
            
            GetDriverVersion();
            
            retrieveAllValuesFromDLLAndUpdateGUI();

            // deviceIsCurrentlyAttached is set by the retrieve call above, so this check must stay
            // after it. The window starts hidden when no device is found or auto-open is off.
            if (!deviceIsCurrentlyAttached || autoOpen.IsChecked == false)
            {
                this.WindowState = WindowState.Minimized;
                this.Visibility = System.Windows.Visibility.Collapsed;
                Hide();
            }

            // Elapsed runs on a thread-pool thread every 5 s, which is why OnDiagnosticsTimer
            // marshals its UI work through the Dispatcher.
            diagnosticsTimer = new System.Timers.Timer(5000);
            diagnosticsTimer.Elapsed += OnDiagnosticsTimer;
            diagnosticsTimer.AutoReset = true;
            diagnosticsTimer.Enabled = true;
            dpcLatencyMax = dpcLatencyWorst = 0;
            updateDiagnosticsText();
        }

        public void OnDiagnosticsTimer(object source, ElapsedEventArgs e)
        {
            bool bufferStatusOk = true;
            UInt32 devRef = 0;
            Int32 latMax = 0;

            // get the current worst case DPC latencies
            if (MSeriesDLLWrapper.MSeriesGetDevice(0, ref devRef) == 0) {
                 Int32 errorFlags = 0, latDpc = 0, latIso = 0, downstreamUsbState = 0;
                if (MSeriesDLLWrapper.MSeriesGetDiagnostics(devRef, ref errorFlags, ref latDpc, ref latIso, ref downstreamUsbState) == 0) {
                    // If either DLL call fails or this flag is reported, bufferStatusOk stays true
                    // and latMax stays 0. The warning is then hidden and dpcLatencyMax drops to 0.
                    if (errorFlags != 64) {         // driver not loaded
                        // Example: latDpc 3 gives (3 - 1) * 125 = 250 usec. A latDpc of 0 or 1
                        // gives a zero or negative product, which the floor raises to 125 usec.
                        latMax = Math.Max((latDpc - 1) * 125, 125);             // DPC latency is in 125 usec steps (-1 means all DPC times are zero)
                        // Both terms are in microseconds, so the division by one million below
                        // yields seconds; e.g. 250 + 300 = 550 usec becomes 0.00055 s.
                        double latMaxMicroSec = (double)latMax + latIso;        // add DPC latency plus ISO latency from downstream device
                        double latInSec = latMaxMicroSec / 1000000.0;           // convert to sec
                        // curSampleRate is only ever set to 48000 or to a rate found in
                        // sampleRateList, so this division never sees zero.
                        double bufferSizeInSec = (double)curBufferSize / curSampleRate;
                        // The warning shows only when latency exceeds 1.2 times the duration of
                        // one buffer. Example: 128 samples at 48000 Hz last 0.00267 s, so the
                        // limit is 0.0032 s and 550 usec passes.
                        bufferStatusOk = (1.2 * bufferSizeInSec) > latInSec;
                    }
                }
            }

            // execute UI changes on main thread (as this timer call is spawned on a Timer thread, so updates must be performed on UI thread)
            this.Dispatcher.Invoke(() => {
                dpcLatencyMax = latMax;
                if (latMax > dpcLatencyWorst)
                {
                    // dpcLatencyWorst only grows; after construction, only the Clear button resets
                    // it to 0.
                    dpcLatencyWorst = latMax;       // keep track of worst case latency since last timer check (or changing diag mode)
                }
                updateDiagnosticsText();

                // show a warning if the current buffer size is too small for the current latency setting
                bufferSizeWarning.Visibility = bufferStatusOk ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
            });

        }


        public void uponWindowActivation(object sender, EventArgs e)
        {
            this.Visibility = System.Windows.Visibility.Visible;
            this.Show();
            this.Activate();
            this.WindowState = WindowState.Normal;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing only hides the window. The object, its timer and the DLL callback stay
            // alive, and uponWindowActivation can show the window again.
            e.Cancel = true;
            this.Hide();
            base.OnClosing(e);
        }

        /// <summary>
        /// Finalizers run on the finalizer thread at a time the GC picks, so MSeriesFree is not
        /// called at a predictable point.
        /// </summary>
        ~MainWindow()
        {
            Console.WriteLine("C DLL destructor returned code " + MSeriesDLLWrapper.MSeriesFree());
            // Clear the reference to C DLL wrapper object, enabling the C DLL backend to stop, should there be an active reference to it held anywhere.
            // After this, this C# GUI has no control over when the backend C DLL object gets destroyed.
            mSeriesDLLWrapper = null;
        }

        private void SetUpOurUIElements()
        {
            //Populate sample rate ComboBox
            sampleRateList.AddRange(Possible_Sample_Rates);
            sampleRateSelector.ItemsSource = sampleRateList;

            //Populate buffer size ComboBoxes
            audioBufferSizeListAt1x.AddRange(Possible_Audio_Buffer_Sizes_At_1x);
            audioBufferSizeListAt2x.AddRange(Possible_Audio_Buffer_Sizes_At_2x);
            audioBufferSizeListAt4x.AddRange(Possible_Audio_Buffer_Sizes_At_4x);

            clearAndDisableEntireUI();
            retrieveAllValuesFromDLLAndUpdateGUI();

        }

        #region UI callbacks (from user interaction)

        public bool deviceIsCurrentlyAttached { get; set; }

        #region handleChangeFromUISelectors
        //Respond to changes in UI
        private void handleSampleRateChangedFromGUI(object sender, SelectionChangedEventArgs e)
        {
            // Events raised while device state is being copied into the UI are dropped here, so
            // they are not sent back to the DLL.
            if (thisIsAPrematureUIEvent() || fUpdatingUIFromCode) return;

            int indexOfSelectedSampleRate = ((ComboBox)sender).SelectedIndex;

            if (indexOfSelectedSampleRate == -1) return;

            UInt32 devRef = 0;
            MSeriesDLLWrapper.MSeriesGetDevice(0, ref devRef);

            // sampleRateList is filled from Possible_Sample_Rates in the same order, so a ComboBox
            // index is also an index into this array.
            UInt32 chosenSampleRate = Possible_Sample_Rates[indexOfSelectedSampleRate];
            Console.WriteLine("User has selected index " + indexOfSelectedSampleRate + ", sample rate " + chosenSampleRate + " Hz");

            Console.WriteLine("C DLL call MSeriesSetSampleRate returned : " + MSeriesDLLWrapper.MSeriesSetSampleRate(devRef, chosenSampleRate));
        }

        private void handleBufferSizeChangedFromGUI(object sender, SelectionChangedEventArgs e)
        {
            if (thisIsAPrematureUIEvent() || fUpdatingUIFromCode) return;

            int indexOfSelectedBufferSize = ((ComboBox)sender).SelectedIndex;

            if (indexOfSelectedBufferSize == -1) return;

            UInt32 devRef = 0;
            MSeriesDLLWrapper.MSeriesGetDevice(0, ref devRef);

            // check indexOfSelectedBufferSize is less than number of elements available in currentlyUsedAudioBufferSizeList -- to avoid a crash later
            if (indexOfSelectedBufferSize >= currentlyUsedAudioBufferSizeList.Count()) indexOfSelectedBufferSize = currentlyUsedAudioBufferSizeList.Count() - 1;

            // also check indexOfSelectedBufferSize is >= 0
            if (indexOfSelectedBufferSize < 0) return;

            UInt32 chosenSize = currentlyUsedAudioBufferSizeList[indexOfSelectedBufferSize];

            Console.WriteLine("User has selected index " + indexOfSelectedBufferSize + ", buffer size " + chosenSize + " samples");

            Console.WriteLine("C DLL call MSeriesSetHostBufferSize returned : " + MSeriesDLLWrapper.MSeriesSetHostBufferSize(devRef, chosenSize));

        }

        private void handleWaveInChangedFromGUI(object sender, SelectionChangedEventArgs e)
        {
            if (thisIsAPrematureUIEvent()) return;
        }

        private void handleWaveOutChangedFromGUI(object sender, SelectionChangedEventArgs e)
        {
            if (thisIsAPrematureUIEvent()) return;
        }

        // called by handleChangeFromUISelectors to determine if a UI event is discarded from further handling
        // if it's premature (i.e. before the UI has been fully set up — before the DLL has returned the current
        // state of the hardware)

        private bool thisIsAPrematureUIEvent()
        {
            // Events raised during construction, before Loaded, are dropped here, so the
            // constructor can set controls without sending values to the DLL.
            if (!this.IsLoaded) return true;


            return false;
        }

        #endregion
        #endregion


        #region callback functions for DLL

        // callback function from DLL

        public void callbackFunctionForCDllToCall(UInt32 notification, UInt32 arg)
        {
            // go retrieve all the info from the C DLL again, since something has changed
            if (notification != 4) {        // audio engine error reported
                // Every notification except 4 triggers a full reload; 4 carries an audio engine
                // error code in arg. UI work on both paths goes through the Dispatcher, so this
                // may be called off the UI thread.
                Console.WriteLine("Callback from C dll occurred, indicating something's changed. Reloading everything");
                retrieveAllValuesFromDLLAndUpdateGUI();
            }
            else {
                Console.WriteLine("Callback from C dll occurred, indicating an error from the audio engine!");
                handleAudioEngineErrorNotification(arg);
            }
        }


        #endregion

        #region GUI housekeeping utilitiy functions

        private void clearAndDisableEntireUI()
        {
            bufferSizeSelector.SelectedIndex = -1;
            sampleRateSelector.SelectedIndex = -1;
            bufferSizeSelector.IsEnabled = false;
            sampleRateSelector.IsEnabled = false;

            deviceNameTextBlock.Text = "No device currently detected.";
            firmwareVersionTextBlock.Text = null;
        }

        private bool GetDriverVersion() {
            // go get the driver version
            byte[] driverVersion = Enumerable.Repeat((byte)0, 32).ToArray();
            bool driverVersionAvailable = MSeriesDLLWrapper.MSeriesGetDriverVersion(driverVersion) == 0;

            if (driverVersionAvailable) {
                // driver version is available
                driverVersionTextBlock.Text = "Driver Version: " + Encoding.UTF8.GetString(driverVersion).TrimEnd((char)0);
            }
            return driverVersionAvailable;
        }


        //Get device info from DLL
        private bool ProbeDeviceForInfoAndIndicateIfItIsConnected()
        {
            // Zeroing the 32-byte buffers leaves NULs after the text the DLL writes, and TrimEnd
            // strips them after decoding. If all 32 bytes are used, nothing is trimmed.
            byte[] firmware_version_cStrBuffer = Enumerable.Repeat((byte)0, 32).ToArray();
            byte[] serial_number_cStrBuffer = Enumerable.Repeat((byte)0, 32).ToArray();
            byte[] device_name_cStrBuffer = Enumerable.Repeat((byte)0, 32).ToArray();

            UInt32 devRef = 0;

            MSeriesDLLWrapper.MSeriesGetDevice(0, ref devRef);
            //Get name, serial #, firmware version from C dll
            bool indicationOfAttachedDevice = MSeriesDLLWrapper.MSeriesGetDeviceInfo(devRef, firmware_version_cStrBuffer, serial_number_cStrBuffer, device_name_cStrBuffer) == 0;

            Console.WriteLine("Device attached in recent test: "+ indicationOfAttachedDevice);

            if(indicationOfAttachedDevice)
            {
                connectedDeviceDescription.serialNumber = Encoding.UTF8.GetString(serial_number_cStrBuffer).TrimEnd((char)0);
                connectedDeviceDescription.deviceName= Encoding.UTF8.GetString(device_name_cStrBuffer).TrimEnd((char)0);
                connectedDeviceDescription.firmwareVersion = Encoding.UTF8.GetString(firmware_version_cStrBuffer).TrimEnd((char)0);

                
                Console.WriteLine("Serial #: " + connectedDeviceDescription.serialNumber +
                    ", Name: " + connectedDeviceDescription.deviceName +
                    ", FW version: " + connectedDeviceDescription.firmwareVersion);

            }
            return indicationOfAttachedDevice;
        }

        private void handlePossibleDeviceOnlineOfflineStateChange(bool valueReturnedByDevice)
        {
            // Only a change in attached state acts, so repeated probes with the same result repeat
            // neither the tray tip nor the UI reset.
            if(valueReturnedByDevice!=deviceIsCurrentlyAttached)            //Change of state?
            {
                Console.WriteLine("Device online state state change to : "+ valueReturnedByDevice);

                if (valueReturnedByDevice)    //Device just came online?
                {
                    Console.WriteLine("Device just came online!");

                    // Invoke blocks until the UI thread has run this, so deviceIsCurrentlyAttached
                    // is true before the method returns.
                    this.Dispatcher.Invoke(() =>
                    {
                        bufferSizeSelector.IsEnabled = true;
                        sampleRateSelector.IsEnabled = true;

                        deviceNameTextBlock.Text = "Device detected: " + connectedDeviceDescription.deviceName + " (" + connectedDeviceDescription.serialNumber + ")";
                        firmwareVersionTextBlock.Text = "Firmware version: " + connectedDeviceDescription.firmwareVersion;

                        deviceIsCurrentlyAttached = true;

                        taskbarIcon.setTipMsg("Device " + connectedDeviceDescription.deviceName + " Detected", System.Windows.Forms.ToolTipIcon.None, false);
                        if (autoOpen.IsChecked == true) {
                            this.uponWindowActivation(null, null);
                        }
                    });
                }
                else    //device has gone offline
                {
                    Console.WriteLine("Device just went offline!");

                    this.Dispatcher.Invoke(() =>
                    {
                        clearAndDisableEntireUI();
                    });
                    
                    deviceIsCurrentlyAttached = false;

                    taskbarIcon.setTipMsg("Device Removed", System.Windows.Forms.ToolTipIcon.None, false);
                }
            }
        }

        #endregion

        #region diagnostics

        // list of recent audio engine errors from driver
        // (these indicate possible audio performance issues, and are highlighted in the diagnostics window to help
        // diagnose audio issues)
        SortedDictionary<UInt32, DateTime> aeErrs;
        SortedDictionary<UInt32, Int32> aeErrTimes;

        // we received a callback indicating we have audio engine errors from the audio engine
        public void handleAudioEngineErrorNotification(UInt32 arg)
        {
            // mark the time of this transition
            DateTime thisTime = DateTime.Now;
            // Stores the milliseconds since the previous report of the same code, or 0 for its
            // first report; e.g. reports at 10:00:00.000 and 10:00:02.500 store 2500. aeErrs keeps
            // only the latest time per code, so repeated reports collapse into one entry.
            // The driver may call from another thread, so both lists are written on the main
            // thread, where the diagnostics text and the Clear button read and empty them.

            // update the diagnostics window (if it's open) on the main thread
            this.Dispatcher.Invoke(() => {
                aeErrTimes[arg] = (aeErrs.ContainsKey(arg)) ? (Int32)((thisTime - aeErrs[arg]).TotalMilliseconds) : 0;
                aeErrs[arg] = thisTime;
                updateDiagnosticsText();
            });
        }


        // contruct the diagnostics string and update the diagnostics window
        public void updateDiagnosticsText() {

            diagnosticsOutput.Clear();

            // write a friendly header message
            diagnosticsOutput.AppendText("The information displayed here can be helpful when troubleshooting USB audio. " +
                "Ignore this view unless you are experiencing frequent audio issues.\n\n");

            // write all recent audio engine errors
            string aeErrStr = "";
            // SortedDictionary enumerates by key, so entries are listed by error code, not by
            // time.
            foreach (KeyValuePair<UInt32, DateTime> entry in aeErrs) {
                string entryHeader = entry.Value.ToString("HH:mm:ss tt") + " Code x" + entry.Key.ToString("X8") + "\n";

                // extract the multibyte code (top 16 bits represent the class of error, lower 16 bits represent the specific error in the class)
                UInt32 uClass = entry.Key >> 16;
                // Example: code 0x00020001 gives class 2, subclass 1, which selects the
                // input-overrun message.
                UInt32 uSubclass = entry.Key & 0xffff;

                // for each audio engine error, show full description of what happened or how to address it
                switch (uClass) {
                    // Unknown classes, and unknown subclasses of class 2 below, print only the
                    // time and code header.
                    default:
                        // unknown or unhandled class of error
                        aeErrStr += entryHeader + "\n";
                        break;

                    case 1:
                        // indicates an isochronous data error -- a pipe stall or other unsolicited interruption that we can't recover from transparently
                        aeErrStr += entryHeader + "The computer's USB controller is reporting errors and the driver is unable to perform audio. Try another USB port on a different card, or a different USB cable.\n\n";
                        break;

                    case 2:
                        // indicates a buffer overrun, or buffer underrun (in the driver's input or output buffer)
                        if (uSubclass == 1) {
                            // overrun on driver's input buffer
                            aeErrStr += entryHeader + "The driver was unable to process audio in time and audio was dropped. This was most likely caused by another driver on this system. " +
                                "Please contact FENSANIA tech support if this problem persists.\n\n";
                        }
                        else if (uSubclass == 2) {
                            // underrun on driver's output buffer
                            aeErrStr += entryHeader + "The computer's USB host controller has dropped audio. " +
                                "Try another USB port on a different card, or a different USB cable.\n\n";
                        }
                        else {
                            aeErrStr += entryHeader + "\n";
                        }
                        break;

                    case 3:
                        // indicates a USB controller error -- generally a result of the buffer size being to low for this system to keep up
                        aeErrStr += entryHeader + "The computer's USB controller cannot perform at the current buffer size. "+
                            "Increase the buffer size to avoid audio dropouts. "+
                            "If the problem persists with larger buffer sizes then there may be a problem with the USB controller on this system.\n\n";
                        break;

                }
            }

            // Each entry appends at least its header, so this string is empty only when aeErrs is
            // empty.
            if (string.IsNullOrEmpty(aeErrStr)) {
                // no recent audio engine errors
                diagnosticsOutput.AppendText("No diagnostic events have been reported");
            }
            else {
                // print all recent audio engine errors, if any
                diagnosticsOutput.AppendText(aeErrStr);
            }
        }


        #endregion

        #region ConnectProControl hookup


        //Retrieves all values from DLL — e.g. UI comboboxes' contents, sample rate, buffer size, etc.
        //To have the GUI accurately reflect the state of the hardware/ProControl Backend
        public void retrieveAllValuesFromDLLAndUpdateGUI()
        {
            bool valueReturnedByDevice = ProbeDeviceForInfoAndIndicateIfItIsConnected();
            handlePossibleDeviceOnlineOfflineStateChange(valueReturnedByDevice);

            // hide the buffer size warning, until the buffer size check determines it's needed
            this.Dispatcher.Invoke(() =>
            {
                bufferSizeWarning.Visibility = System.Windows.Visibility.Collapsed;
            });


            // Dispatcher.Invoke runs synchronously, so the online/offline handling above has
            // already updated deviceIsCurrentlyAttached by this point.
            if(!deviceIsCurrentlyAttached) return;

            // Selections set below raise SelectionChanged. This flag makes both selector handlers
            // ignore those events, so values read from the device are not written back. Every
            // return after this point must clear the flag again.
            fUpdatingUIFromCode = true;

            UInt32 devRef = 0;
            MSeriesDLLWrapper.MSeriesGetDevice(0, ref devRef);

            //Sample rate query
            uint currentSampleRateFromDLL = 0;
            uint currentHostBufferSizeFromDLL = 0;
            uint currentXSO1X = 0;  // use lowest latency mode
            uint currentWaveIn = 0;
            uint currentWaveOut = 0;
            MSeriesDLLWrapper.MSeriesGetCurrentState(devRef, ref currentSampleRateFromDLL, ref currentHostBufferSizeFromDLL, ref currentXSO1X, ref currentWaveIn, ref currentWaveOut);
            int indexOfSampleRateReportedByDLL = sampleRateList.IndexOf(currentSampleRateFromDLL);

            // retrieve the low latency - safety offset setting
            if (currentXSO1X != uint.MaxValue) {
                // uint.MaxValue means no value and leaves the checkbox unchanged. A value of 0
                // maps to checked; anything else maps to unchecked.
                this.Dispatcher.Invoke(() => {
                    useLowestLatencySafetyOffsets.IsChecked = (currentXSO1X == 0);
                    Console.WriteLine("XSO1X -> UI =  "+currentXSO1X);
                });
            }
            if (indexOfSampleRateReportedByDLL!=-1)
            {
                this.Dispatcher.Invoke(() =>
                {
                    // This copy feeds the timer's buffer-duration check.
                    curSampleRate = currentSampleRateFromDLL;
                    sampleRateSelector.SelectedIndex = indexOfSampleRateReportedByDLL;
                    
                    Console.WriteLine("Sample rate -> UI =  "+currentSampleRateFromDLL);
                    });
            }
            else
            {
                Console.WriteLine("Error: Invalid sample rate reported by DLL: "+currentSampleRateFromDLL+", index "+indexOfSampleRateReportedByDLL);
                Console.WriteLine("Returning now, to avoid nonsensical buffer sizes too");
                fUpdatingUIFromCode = false;
                return;
            }

            //Buffer size query
            currentlyUsedAudioBufferSizeList = bufferSizeListToBeUsedAtThisSampleRateIndex(indexOfSampleRateReportedByDLL);

            // Indices 0-1 (44.1/48 kHz) use the 1x sizes, 2-3 the 2x sizes and 4-5 the 4x sizes;
            // e.g. 96000 Hz is index 3, whose smallest size is 32. The index was already checked
            // against -1 above, so the list is never null here.
            int indexOfHostBufferSizeReportedByDLL = currentlyUsedAudioBufferSizeList.IndexOf(currentHostBufferSizeFromDLL);

            if (indexOfHostBufferSizeReportedByDLL != -1)
            {
                this.Dispatcher.Invoke(() =>
                {
                    //Doesn't automatically repopulate/change selectors when I change ItemSource unless I clear selection first,
                    //for reasons as to why that is, see: https://stackoverflow.com/questions/9780223/why-do-my-itemssource-update-bindings-on-my-combobox-not-work
                    bufferSizeSelector.ItemsSource = currentlyUsedAudioBufferSizeList;
                    bufferSizeSelector.SelectedIndex = -1;
                    bufferSizeSelector.SelectedIndex = indexOfHostBufferSizeReportedByDLL;
                    Console.WriteLine("Host buffer size -> UI =  " + currentHostBufferSizeFromDLL+", index "+indexOfHostBufferSizeReportedByDLL);
                    // This copy feeds the timer's buffer-duration check; it changes only when the
                    // reported size is in the list.
                    curBufferSize = currentHostBufferSizeFromDLL;
                });
            }
            else
            {
                // On an unknown size, the selector keeps its previous items and selection, and
                // curBufferSize keeps its old value.
                Console.WriteLine("Error: Invalid host buffer size reported by DLL: " + currentHostBufferSizeFromDLL+", index "+indexOfHostBufferSizeReportedByDLL);
            }

            // update the current state of the WaveLock SR convert checkbox
            UInt32 waveSRCEnabled = 0;
            if (MSeriesDLLWrapper.MSeriesGetWaveSRCEnabled(devRef, ref waveSRCEnabled) == 0) {
                this.Dispatcher.Invoke(() =>
                {
                    // The mapping is inverted: a value of 0 checks the box.
                    // lockWaveSampleRateChecked sends 0 when checked and 1 when unchecked, so the
                    // two directions agree.
                    lockWaveSR.IsChecked = (waveSRCEnabled == 0);
                });
            }

            fUpdatingUIFromCode = false;
        }

        /// <summary>
        /// Returns null for any index outside 0-5.
        /// </summary>
        List<uint> bufferSizeListToBeUsedAtThisSampleRateIndex(int index)
        {
            switch(index)
            {
                case 0:
                case 1:
                    return audioBufferSizeListAt1x;
                case 2:
                case 3:
                    return audioBufferSizeListAt2x;
                case 4:
                case 5:
                    return audioBufferSizeListAt4x;
            }
            return null;
        }
        #endregion

        #region MSeriesController specific button click handlers
        private void exitDiagnosticsClick(object sender, RoutedEventArgs e) {
            diagnosticsParent.Visibility = System.Windows.Visibility.Collapsed;
        }
        private void clearDiagnosticsClick(object sender, RoutedEventArgs e) {
            aeErrs.Clear();
            aeErrTimes.Clear();
            dpcLatencyMax = dpcLatencyWorst = 0;
            updateDiagnosticsText();
        }

        private void AutoOpen_Checked(object sender, RoutedEventArgs e)
        {
            bool isChecked = autoOpen.IsChecked == true;
            // Saving only when the value differs keeps the constructor's load from settings from
            // writing the setting straight back.
            if (this.IsInitialized && MSeriesControllerGUI.Properties.Settings.Default.autoLaunch != isChecked) {
                MSeriesControllerGUI.Properties.Settings.Default.autoLaunch = isChecked;
                MSeriesControllerGUI.Properties.Settings.Default.Save();
            }
        }

        private void bufferSizeWarningTClick(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (bufferSizeWarning.Visibility == System.Windows.Visibility.Visible)
            {
                MessageBox.Show("The buffer size may be too low for your computer system to handle. "+
                    "If you hear artifacts in your audio (clicks, pops, glitchy audio etc.), "+
                    "try a larger buffer size.", "Buffer Size", MessageBoxButton.OK);
            }
        }

        private void bufferSizeWarningMClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (bufferSizeWarning.Visibility == System.Windows.Visibility.Visible)
            {
                MessageBox.Show("The buffer size may be too low for your computer system to handle. " +
                    "If you hear artifacts in your audio (clicks, pops, glitchy audio etc.), " +
                    "try a larger buffer size.", "Buffer Size", MessageBoxButton.OK);
            }
        }

        // show the low latency hint to the user
        private void iClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            MessageBox.Show("Enable the \"Use lowest latency safety offsets\" option for the best possible low-latency performance from the driver. " +
                "Note: some computer systems may not handle this option well. If you hear artifacts in your audio (clicks, pops, glitches, etc.) disable this option.",
                "Use lowest latency safety offsets", MessageBoxButton.OK);
        }

        private void iTClick(object sender, System.Windows.Input.TouchEventArgs e) {
            MessageBox.Show("Enable the \"Use lowest latency safety offsets\" option for the best possible low-latency performance from the driver. " +
                "Note: some computer systems may not handle this option well. If you hear artifacts in your audio (clicks, pops, glitches, etc.) disable this option.",
                "Use lowest latency safety offsets", MessageBoxButton.OK);
        }
        
        private void useLLChecked(object sender, RoutedEventArgs e)
        {
            if(this.IsInitialized && !thisIsAPrematureUIEvent())
            {
                bool useLowLatencyMode = (useLowestLatencySafetyOffsets.IsChecked == true);
                UInt32 devRef = 0;
                MSeriesDLLWrapper.MSeriesGetDevice(0, ref devRef);

                Console.WriteLine("C DLL call MSeriesEnableLowLatencyMode returned : " + MSeriesDLLWrapper.MSeriesEnableLowLatencyMode(devRef, useLowLatencyMode));
            }
        }

        // set FORCE_WAVE_RATE_TO_DEVICE_SAMPLE_RATE 
        private void lockWaveSampleRateChecked(object sender, RoutedEventArgs e) {
            if (this.IsInitialized && !thisIsAPrematureUIEvent()) {
                UInt32 wslChecked = 0;
                if (lockWaveSR.IsChecked == false) {
                    wslChecked = 1;
                }
                UInt32 devRef = 0;
                MSeriesDLLWrapper.MSeriesGetDevice(0, ref devRef);
                Console.WriteLine("C DLL call MSeriesSetWaveSRCEnabled returned: " + MSeriesDLLWrapper.MSeriesSetWaveSRCEnabled(devRef, wslChecked));
            }
        }

        #endregion

        /// <summary>
        /// Loaded is raised only once the window is shown. A window hidden in the constructor gets
        /// its Diagnostics menu item and message hook on first show, and only then does IsLoaded
        /// turn true.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            IntPtr hMenu = GetSystemMenu(hwnd, false);

            // Position 0 puts the item at the top of the system menu. Its ID must match the
            // WM_SYSCOMMAND test in WndProc.
            InsertMenu(hMenu, 0, MF_BYPOSITION, SYSMENU_DIAGNOSTICS_ID, "&Diagnostics...");

            HwndSource source = HwndSource.FromHwnd(hwnd);
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled) {
            if (msg == WM_SYSCOMMAND && ((int)wParam) == SYSMENU_DIAGNOSTICS_ID) {
                // show the diagnostics view
                diagnosticsParent.Visibility = System.Windows.Visibility.Visible;
            }

            // handled is left false, so every system command, including this one, still reaches
            // default processing.
            return IntPtr.Zero;
        }

    }
}
