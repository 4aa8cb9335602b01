/*
 * Drives one Andor camera as an ASCOM ICameraV2 device by passing SDK3 feature names and the open
 * handle `hndl` to the native device and utility wrappers. Setting Connected initialises both
 * libraries, opens the first camera, restores per-camera mode settings from the ASCOM profile and
 * switches the cooler off. StartExposure writes the exposure time, binning and region, then starts
 * acquisition and a worker thread. That thread waits for one frame, converts it to 32-bit mono in
 * `lastImage`, stops the camera, and sets the ready flag and idle state that ImageReady,
 * ImageArray and the other properties read. Each mode list property rebuilds a list that maps a
 * list position to an SDK enum index, and each mode setter reads its list again before indexing
 * into it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using ASCOM.Utilities;
using ASCOM.Utilities.Exceptions;
using ASCOM.Astrometry.AstroUtils;

using ASCOM.DeviceInterface;

using AndorSDK3.Core;
using System.Threading;

namespace ASCOM.SDK3
{
    //
    // Your driver's DeviceID is ASCOM.SDK3.Camera
    //
    // The COM Guid attribute sets the CLSID for ASCOM.SDK3.Camera
    // The COM ClassInterface/None attribute prevents an empty interface called
    // _SDK3 from being created and used as the [default] interface
    //
    [Guid("7890f844-ff5b-4ceb-8eaa-9960e843f40b")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Camera : ICameraV2
    {
        /// <summary>
        /// Serves as the COM device ID and as the profile key for registration, ReadProfile and
        /// WriteProfile, so stored settings and the registered driver are only found under this
        /// exact value.
        /// </summary>
        internal static string driverID = "ASCOM.SDK3.Camera";
        /// <summary>
        /// Returned by Description and written as the registered description when the driver is
        /// registered.
        /// </summary>
        private static string driverDescription = "Andor sCMOS (SDK3)";

        /// <summary>
        /// True only while a camera handle is open. Only the Connected setter writes it, and
        /// IsConnected and CheckConnected read it.
        /// </summary>
        bool connectedState;
        Util utilities;
        AstroUtils astroUtilities;
        /// <summary>
        /// The SDK handle of the opened camera. Every per-camera native call passes it. Connect
        /// sets it to AT_HANDLE_UNINITIALISED before trying to open a camera, and disconnect closes
        /// it but leaves the number in place.
        /// </summary>
        int hndl;
        /// <summary>
        /// Static, so the static ExposeThread and LogMessage can use it. It is shared by every
        /// instance and replaced by each constructor call, and Dispose sets it to null.
        /// </summary>
        internal static TraceLogger tl;

        const double pixelSize = 6.45;
        /// <summary>
        /// Holds the duration the client asked for, recorded by StartExposure. It is not a measured
        /// exposure time.
        /// </summary>
        double cameraLastExposureDuration;
        /// <summary>
        /// Cleared by StartExposure on the caller's thread and set by ExposeThread on the worker
        /// thread once the frame is converted or the wait has failed.
        /// </summary>
        bool cameraImageReady;
        /// <summary>
        /// Changed only in two places: StartExposure sets it to exposing after acquisition starts,
        /// and the worker sets it to idle when it finishes.
        /// </summary>
        CameraStates cameraState;
        private bool _CoolerOn;
        /// <summary>
        /// Each current* mode field holds a position in the matching *Modes list, not an SDK enum
        /// index. The matching *Settings list maps that position to the SDK index.
        /// </summary>
        short currentTriggerMode;
        /// <summary>
        /// Rebuilt every time TriggerModes is read, so it always reflects the availability the
        /// camera reported on that read.
        /// </summary>
        List<int> triggerModeSettings;
        short currentDynamicRange;
        List<int> dynamicRangeSettings;
        short currentShutterMode;
        List<int> shutterModeSettings;
        /// <summary>
        /// Holds the UTC time taken in StartExposure. It stays MinValue until the first exposure
        /// starts.
        /// </summary>
        DateTime exposureStart = DateTime.MinValue;
        /// <summary>
        /// Remembers the value ImageReady returned last time, so a change can be logged once rather
        /// than on every poll.
        /// </summary>
        bool lastImageReady;
        short currentReadoutMode;
        List<int> readoutModeSettings;
        /// <summary>
        /// Cooling target in degrees. UpdateCooler treats a value of exactly 20 as a request to
        /// switch cooling off.
        /// </summary>
        double _SetCCDTemperature;
        /// <summary>
        /// The thread of the current exposure. ExposeThread clears the field itself when it ends.
        /// </summary>
        Thread worker;
        /// <summary>
        /// Flat pixel buffer of NumX * NumY values, filled row after row by AT_ConvertBuffer. Each
        /// successful exposure replaces it with a new array.
        /// </summary>
        public int[] lastImage;

        /// <summary>
        /// Initializes a new instance of the <see cref="SDK3"/> class.
        /// Must be public for COM registration.
        /// </summary>
        public Camera()
        {
            // Each new instance replaces the shared static logger and turns logging on.
            tl = new TraceLogger("SDK3");
            tl.Enabled = true;
            tl.LogMessage("Camera", "Starting initialisation");

            connectedState = false; // Initialise connected to false
            utilities = new Util(); //Initialise util object
            astroUtilities = new AstroUtils(); // Initialise astro utilities object

            tl.LogMessage("Camera", "Completed initialisation");
        }

        #region Common properties and methods.

        /// <summary>
        /// Displays the Setup Dialog form.
        /// If the user clicks the OK button to dismiss the form, then
        /// the new settings are saved.
        /// THIS IS THE ONLY PLACE WHERE SHOWING USER INTERFACE IS ALLOWED!
        /// </summary>
        public void SetupDialog()
        {
            // consider only showing the setup dialog if not connected
            // or call a different dialog if connected
            if (IsConnected)
                System.Windows.Forms.MessageBox.Show("Already connected, just press OK");

            // The dialog opens whether or not the driver is connected. The message box above only
            // informs the user and does not stop it.
            using (SetupDialogForm F = new SetupDialogForm())
            {
                // Gives the form this instance so it can read and change the mode properties,
                // which write to the camera straight away.
                F.SetCamera(this);
                var result = F.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // Runs only when the user confirms. WriteProfile reads CameraName through the
                    // current handle to choose the profile subkey.
                    WriteProfile(); // Write change to the profile
                }
            }
        }

        /// <summary>Returns the list of custom action names supported by this driver.</summary>
        /// <value>An ArrayList of strings (SafeArray collection) containing the names of supported actions.</value>
        public ArrayList SupportedActions
        {
            get
            {
                // Returns a new empty list on every call, which tells clients that no custom
                // actions exist.
                tl.LogMessage("SupportedActions Get", "Returning empty arraylist");
                return new ArrayList();
            }
        }

        /// <summary>Invokes the specified device-specific custom action.</summary>
        /// <param name="ActionName">A well known name agreed by interested parties that represents the action to be carried out.</param> 
        /// <param name="ActionParameters">List of required parameters or an <see cref="String.Empty">Empty String</see> if none are required.</param>
        /// <returns>A string response. The meaning of returned strings is set by the driver author.
        /// <p style="color:red"><b>Suppose filters are implemented in drivers, "FilterWheel=1" might return a string of "Red", "Green", "Blue", or "Lum".</b></p> </returns>
        /// <exception cref="ASCOM.ActionNotImplementedException">Thrown for all <see cref="ActionName">ActionName</see> values. 
        /// It is recommended that driver authors of will normaly not support custom actions, and that any use of a non-supported action raises this exception.</exception>
        public string Action(string actionName, string actionParameters)
        {
            // Every action name is rejected. The name and parameters are passed as format
            // arguments, so braces inside them do not affect the formatting.
            LogMessage("", "Action {0}, parameters {1} not implemented", actionName, actionParameters);
            throw new ASCOM.ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");
        }

        /// <summary>
        /// Transmits an arbitrary string to the device and does not wait for a response.
        /// Optionally, protocol framing characters may be added to the string before transmission.
        /// </summary>
        /// <param name="Command">The literal command string to be transmitted.</param>
        /// <param name="Raw">
        /// if set to <c>true</c> the string is transmitted 'as-is'.
        /// If set to <c>false</c> then protocol framing characters may be added prior to transmission.
        /// </param>
        public void CommandBlind(string command, bool raw)
        {
            // When disconnected, the client gets NotConnectedException before any not-implemented
            // error.
            CheckConnected("CommandBlind");
            this.CommandString(command, raw);
            throw new ASCOM.MethodNotImplementedException("CommandBlind");
        }

        /// <summary>
        /// Transmits an arbitrary string to the device and waits for a boolean response.
        /// Optionally, protocol framing characters may be added to the string before transmission.
        /// </summary>
        /// <param name="Command">The literal command string to be transmitted.</param>
        /// <param name="Raw">
        /// if set to <c>true</c> the string is transmitted 'as-is'.
        /// If set to <c>false</c> then protocol framing characters may be added prior to transmission.
        /// </param>
        /// <returns>
        /// Returns the interpreted boolean response received from the device.
        /// </returns>
        public bool CommandBool(string command, bool raw)
        {
            // Same order as CommandBlind: the connection check comes first, then the
            // not-implemented exception.
            CheckConnected("CommandBool");
            string ret = CommandString(command, raw);
            throw new ASCOM.MethodNotImplementedException("CommandBool");
        }

        /// <summary>
        /// Transmits an arbitrary string to the device and waits for a string response.
        /// Optionally, protocol framing characters may be added to the string before transmission.
        /// </summary>
        /// <param name="Command">The literal command string to be transmitted.</param>
        /// <param name="Raw">
        /// if set to <c>true</c> the string is transmitted 'as-is'.
        /// If set to <c>false</c> then protocol framing characters may be added prior to transmission.
        /// </param>
        /// <returns>
        /// Returns the string response received from the device.
        /// </returns>
        public string CommandString(string command, bool raw)
        {
            CheckConnected("CommandString");

            throw new ASCOM.MethodNotImplementedException("CommandString");
        }

        /// <summary>
        /// Deterministically release both managed and unmanaged resources that are used by this class.
        /// </summary>
        /// <remarks>
        /// Do not call this method from the Dispose method in your driver class.
        ///
        /// This is because this hardware class is decorated with the <see cref="T:System.Runtime.InteropServices.ComVisibleAttribute" /> attribute and this method overrides a public method. 
        /// Visual C# and Visual C++ run-time processes will call this method generating a COM contract EXC_E_UNEXPECTED error code. 
        /// </remarks>
        public void Dispose()
        {
            // Disables and releases the logger and the utility objects. It does not close the
            // camera handle or finalise the SDK libraries; only setting Connected to false does
            // that.
            tl.Enabled = false;
            tl.Dispose();
            tl = null;
            utilities.Dispose();
            utilities = null;
            astroUtilities.Dispose();
            astroUtilities = null;
        }

        #endregion

        #region ICamera Implementation

        /// <summary>
        /// Static, so PATH is extended at most once per process, however many Camera instances
        /// connect.
        /// </summary>
        static bool updated = false;

        /// <summary>
        /// Windows searches PATH when it loads a DLL by name. Appending the ASCOM Camera folder
        /// under Common Files therefore lets the native SDK libraries kept there be found before
        /// AT_InitialiseLibrary is called.
        /// </summary>
        private void UpdatePath() // Update path for when device is 32 or 64 bit
        {
            if (!updated)
            {
                updated = true;

                // A 32-bit process uses the x86 Common Files folder and a 64-bit process uses the
                // native one, so each process picks up native libraries that match its bitness.
                string path = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFilesX86) + "\\ASCOM\\Camera";
                if (Environment.Is64BitProcess)
                   path = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles) + "\\ASCOM\\Camera";

                string oldpath = Environment.GetEnvironmentVariable("path");
                // If PATH is not set at all, the folder becomes the whole value instead of being
                // appended after a separator.
                string newpath = (oldpath != null) ? oldpath + ";" + path : path;
                Environment.SetEnvironmentVariable("path", newpath);
            }
        }

        public bool Connected
        {
            get
            {
                tl.LogMessage("Connected", "Get {0}", IsConnected);
                return IsConnected;
            }
            set
            {
                tl.LogMessage("Connected", "Set {0}", value);
                // Setting the value the driver already has does nothing, so a repeated connect
                // does not initialise the libraries or open the camera a second time.
                if (value == IsConnected)
                    return;

                if (value)
                {
                    UpdatePath();
                    // Both libraries must be initialised before any other AT_ call. The device
                    // library is needed for the camera features and the utility library for
                    // AT_ConvertBuffer in ExposeThread.
                    AndorSDK3DeviceNativeWrapper.AT_InitialiseLibrary();
                    AndorSDK3UtilityNativeWrapper.AT_InitialiseUtilityLibrary();

                    long cameraCount;
                    // The count is read on the system handle, because no camera handle exists yet.
                    AndorSDK3DeviceNativeWrapper.AT_GetInt(AndorSDK3DeviceNativeWrapper.AT_HANDLE_SYSTEM, "DeviceCount", out cameraCount);

                    hndl = AndorSDK3DeviceNativeWrapper.AT_HANDLE_UNINITIALISED;
                    // Only camera index 0 is opened. With no camera present the handle stays
                    // uninitialised, both libraries are finalised again and Connected stays false
                    // without an exception.
                    if (cameraCount > 0)
                        AndorSDK3DeviceNativeWrapper.AT_Open(0, out hndl);

                    // Connected state is taken from whether AT_Open produced a handle, not from
                    // the return codes of the calls above.
                    connectedState = (hndl != AndorSDK3DeviceNativeWrapper.AT_HANDLE_UNINITIALISED);

                    if (connectedState)
                    {
                        // ReadProfile needs the open handle, because it reads CameraName and
                        // pushes each stored mode to the camera. After it, cooling is forced off:
                        // CoolerOn = false and a target of 20 both lead UpdateCooler to write
                        // SensorCooling = 0.
                        ReadProfile();
                        CoolerOn = false;
                        SetCCDTemperature = 20;
                    }
                    else
                    {
                        AndorSDK3DeviceNativeWrapper.AT_FinaliseLibrary();
                        AndorSDK3UtilityNativeWrapper.AT_FinaliseUtilityLibrary();
                    }

                    tl.LogMessage("Connected Set", "Connecting to camera");
                }
                else
                {
                    // The handle is closed before the libraries are finalised, the reverse of the
                    // connect order.
                    AndorSDK3DeviceNativeWrapper.AT_Close(hndl);
                    AndorSDK3DeviceNativeWrapper.AT_FinaliseLibrary();
                    AndorSDK3UtilityNativeWrapper.AT_FinaliseUtilityLibrary();

                    connectedState = false;
                    tl.LogMessage("Connected Set", "Disconnecting from camera");
                }
            }
        }

        public string Description
        {
            get
            {
                tl.LogMessage("Description Get", driverDescription);
                return driverDescription;
            }
        }

        public string DriverInfo
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string driverInfo = "Information about the driver itself. Version: " + String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                tl.LogMessage("DriverInfo Get", driverInfo);
                return driverInfo;
            }
        }

        public string DriverVersion
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string driverVersion = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                tl.LogMessage("DriverVersion Get", driverVersion);
                return driverVersion;
            }
        }

        public short InterfaceVersion
        {
            // set by the driver wizard
            get
            {
                LogMessage("InterfaceVersion Get", "2");
                // Reports interface version 2, which matches the ICameraV2 interface the class
                // implements.
                return Convert.ToInt16("2");
            }
        }

        public string Name
        {
            get
            {
                // A fixed string, not read from the camera.
                string name = "Short driver name - please customise";
                tl.LogMessage("Name Get", name);
                return name;
            }
        }

        #endregion

        #region ICamera Implementation

        public void AbortExposure()
        {
            int rc;

            // Stops acquisition and then flushes queued buffers, and only logs the return codes.
            // CameraState and ImageReady are not changed here; only the worker thread updates them
            // when its wait returns.
            rc = AndorSDK3DeviceNativeWrapper.AT_Command(hndl, "AcquisitionStop");
            tl.LogMessage("AbortExposure", "AcquisitionStop " + rc);

            rc = AndorSDK3DeviceNativeWrapper.AT_Flush(hndl);
            tl.LogMessage("AbortExposure", "Flush " + rc);
        }

        public short BayerOffsetX
        {
            get
            {
                tl.LogMessage("BayerOffsetX Get Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("BayerOffsetX", false);
            }
        }

        public short BayerOffsetY
        {
            get
            {
                tl.LogMessage("BayerOffsetY Get Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("BayerOffsetY", false);
            }
        }

        /// <summary>
        /// Both start at 1, the interface's default, for a client that never sets them. No range
        /// check is made here; StartExposure passes the value to AOIHBin unchanged.
        /// </summary>
        public short BinX
        {
            // Both start at 1, the interface's default, for a client that never sets them. No
            // range check is made here; StartExposure passes the value to AOIHBin unchanged.
            get; set;
        } = 1;

        public short BinY
        {
            get; set;
        } = 1;

        public double CCDTemperature
        {
            get
            {
                double temp = 0;
                // Reads SensorTemperature from the camera on every call. The return code is not
                // checked.
                AndorSDK3DeviceNativeWrapper.AT_GetFloat(hndl, "SensorTemperature", out temp);
                tl.LogMessage("CCDTemperature Get Get", temp.ToString());
                return temp;
            }
        }

        public CameraStates CameraState
        {
            get
            {
                // Returns the cached state rather than asking the camera, so it changes only in
                // StartExposure and at the end of ExposeThread.
                return cameraState;
            }
        }

        public int CameraXSize
        {
            get
            {
                long width;
                // SensorWidth is the full sensor width in unbinned pixels. The 64-bit value is
                // narrowed to int.
                AndorSDK3DeviceNativeWrapper.AT_GetInt(hndl, "SensorWidth", out width);
                tl.LogMessage("CameraXSize Get", width.ToString());
                return (int)width;
            }
        }

        public int CameraYSize
        {
            get
            {
                long height;
                AndorSDK3DeviceNativeWrapper.AT_GetInt(hndl, "SensorHeight", out height);
                tl.LogMessage("CameraYSize Get", height.ToString());
                return (int)height;
            }
        }

        public bool CanAbortExposure
        {
            get
            {
                tl.LogMessage("CanAbortExposure Get", true.ToString());
                return true;
            }
        }

        public bool CanAsymmetricBin
        {
            get
            {
                // True because the horizontal and vertical binning go to the separate AOIHBin and
                // AOIVBin features in StartExposure.
                tl.LogMessage("CanAsymmetricBin Get", true.ToString());
                return true;
            }
        }

        public bool CanFastReadout
        {
            get
            {
                tl.LogMessage("CanFastReadout Get", false.ToString());
                return false;
            }
        }

        public bool CanGetCoolerPower
        {
            get
            {
                tl.LogMessage("CanGetCoolerPower Get", false.ToString());
                return false;
            }
        }

        public bool CanPulseGuide
        {
            get
            {
                tl.LogMessage("CanPulseGuide Get", false.ToString());
                return false;
            }
        }

        public bool CanSetCCDTemperature
        {
            get
            {
                // Reported as true, but UpdateCooler can only pick the nearest entry of the
                // TemperatureControl list, and only while that feature is writable.
                return true;
            }
        }

        public bool CanStopExposure
        {
            get
            {
                tl.LogMessage("CanStopExposure Get", true.ToString());
                return true;
            }
        }

        public bool CoolerOn
        {
            get
            {
                // Returns the cached flag, not the camera's SensorCooling state.
                return _CoolerOn;
            }
            set
            {
                // The flag is stored first because UpdateCooler reads `_CoolerOn` and
                // `_SetCCDTemperature` rather than taking arguments.
                _CoolerOn = value;
                UpdateCooler();
            }
        }

        public double CoolerPower
        {
            get
            {
                tl.LogMessage("CoolerPower Get Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("CoolerPower", false);
            }
        }

        public double ElectronsPerADU
        {
            get
            {
                tl.LogMessage("ElectronsPerADU Get Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("ElectronsPerADU", false);
            }
        }

        public double ExposureMax
        {
            get
            {
                double max = 0;
                // The limit of the ExposureTime feature as the camera reports it for its current
                // settings, so it can change with readout or trigger mode.
                AndorSDK3DeviceNativeWrapper.AT_GetFloatMax(hndl, "ExposureTime", out max);
                tl.LogMessage("ExposureMax Get ", max.ToString());
                return max;
            }
        }

        public double ExposureMin
        {
            get
            {
                double min = 0;
                AndorSDK3DeviceNativeWrapper.AT_GetFloatMin(hndl, "ExposureTime", out min);
                tl.LogMessage("ExposureMin Get ", min.ToString());
                return min;
            }
        }

        public double ExposureResolution
        {
            get
            {
                // A fixed value, not read from the camera.
                double r = 0.0001;
                tl.LogMessage("ExposureResolution Get", r.ToString());
                return r;
            }
        }

        public bool FastReadout
        {
            get
            {
                tl.LogMessage("FastReadout Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("FastReadout", false);
            }
            set
            {
                tl.LogMessage("FastReadout Set", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("FastReadout", false);
            }
        }

        public double FullWellCapacity
        {
            get
            {
                tl.LogMessage("FullWellCapacity Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("FullWellCapacity", false);
            }
        }

        public short Gain
        {
            get
            {
                tl.LogMessage("Gain Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("Gain", false);
            }
            set
            {
                tl.LogMessage("Gain Set", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("Gain", true);
            }
        }

        public short GainMax
        {
            get
            {
                tl.LogMessage("GainMax Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("GainMax", false);
            }
        }

        public short GainMin
        {
            get
            {
                tl.LogMessage("GainMin Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("GainMin", true);
            }
        }

        public ArrayList Gains
        {
            get
            {
                tl.LogMessage("Gains Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("Gains", true);
            }
        }

        private bool CMOSGen2
        {
            get
            {
                // Reads CameraName from the camera on every call, so each use of BaselineClamp
                // makes an extra native call.
                string cameraName = GetString("CameraName");

                // A substring test, so any name containing one of these three strings counts. The
                // result chooses whether BaselineClamp is handled as an enum feature or as a
                // boolean feature.
                if (cameraName.Contains("Sona") ||
                    cameraName.Contains("Marana") ||
                    cameraName.Contains("Balor4k"))
                    return true;

                return false;
            }

        }

        public bool BaselineClamp
        {
            get
            {
                // On these cameras the clamp is an enum. The current index is read and turned into
                // its text, and any text other than "Off" counts as on, "Static" and "Dynamic"
                // included.
                if (CMOSGen2)
                {
                    // The Baseline Clamp selection switch.
                    // Note that some cameras will have this value stuck to "Static"
                    int clampVal = 0;
                    AndorSDK3DeviceNativeWrapper.AT_GetEnumIndex(hndl, BaselineClampSwitch, out clampVal);
                    StringBuilder clampMode = new StringBuilder();
                    AndorSDK3DeviceNativeWrapper.AT_GetEnumStringByIndex(hndl, BaselineClampSwitch, clampVal, clampMode, 64);
                    return (clampMode.ToString() != "Off");
                }
                else
                {
                    int clampEnabled = 0;
                    // On other cameras the clamp is a boolean feature, and only the value 1 counts
                    // as on.
                    AndorSDK3DeviceNativeWrapper.AT_GetBool(hndl, BaselineClampSwitch, out clampEnabled);
                    return (clampEnabled == 1);
                }
            }
            set
            {
                if (CMOSGen2)
                {
                    if (value)
                    {
                        // An exact match, unlike the substring test in CMOSGen2. A name that only
                        // contains "Balor4k" therefore gets "Static" when the clamp is turned on.
                        if (GetString("CameraName") == "Balor4k")
                            AndorSDK3DeviceNativeWrapper.AT_SetEnumString(hndl, BaselineClampSwitch, "Dynamic");
                        else AndorSDK3DeviceNativeWrapper.AT_SetEnumString(hndl, BaselineClampSwitch, "Static");
                    }
                    else
                    {
                        AndorSDK3DeviceNativeWrapper.AT_SetEnumString(hndl, BaselineClampSwitch, "Off");
                    }
                }
                else
                {
                    // Non-generation-2 path: true is written as 1 and false as 0.
                    AndorSDK3DeviceNativeWrapper.AT_SetBool(hndl, BaselineClampSwitch, value ? 1 : 0);
                }
            }
        }

        public bool SpuriousNoiseFilter
        {
            get
            {
                int value = 0;
                // A boolean feature on every camera. No generation check is made, unlike
                // BaselineClamp.
                AndorSDK3DeviceNativeWrapper.AT_GetBool(hndl, SpuriousNoiseFilterSwitch, out value);
                return (value == 1);
            }
            set
            {
                AndorSDK3DeviceNativeWrapper.AT_SetBool(hndl, SpuriousNoiseFilterSwitch, value ? 1 : 0);
            }
        }

        public short TriggerMode
        {
            get
            {
                return currentTriggerMode;
            }
            set
            {
                // Reading TriggerModes rebuilds triggerModeSettings from the camera. A position
                // outside the rebuilt list makes the List indexer throw
                // ArgumentOutOfRangeException, before the camera or `currentTriggerMode` is
                // touched.
                var modes = TriggerModes;  // Make sure we can set the mode
                // Writes the SDK index stored at this list position. If only SDK indices 0, 2 and
                // 3 are available, for example, setting 1 writes index 2.
                AndorSDK3DeviceNativeWrapper.AT_SetEnumIndex(hndl, TrigMode, triggerModeSettings[value]);
                currentTriggerMode = value;
            }
        }

        public ArrayList TriggerModes
        {
            get
            {
                ArrayList modes = new ArrayList();

                triggerModeSettings = new List<int>();

                int count = 0;
                AndorSDK3DeviceNativeWrapper.AT_GetEnumCount(hndl, TrigMode, out count);

                for (int x = 0; x < count; x++)
                {
                    StringBuilder enumString = new StringBuilder(64, 64);
                    int isAvailable;
                    AndorSDK3DeviceNativeWrapper.AT_IsEnumIndexAvailable(hndl, TrigMode, x, out isAvailable);

                    // Unavailable indices are left out of both lists, so list positions and SDK
                    // indices can differ. Any positive value from AT_IsEnumIndexAvailable counts
                    // as available.
                    if (isAvailable > 0)
                    {
                        AndorSDK3DeviceNativeWrapper.AT_GetEnumStringByIndex(hndl, TrigMode, x, enumString, 64);
                        modes.Add(enumString.ToString());
                        triggerModeSettings.Add(x);
                    }
                }

                return modes;
            }
        }

        public short DynamicRange
        {
            get
            {
                return currentDynamicRange;
            }
            set
            {
                // Reading DynamicRanges first rebuilds dynamicRangeSettings. Without that read,
                // the list would be null or stale.
                var modes = DynamicRanges;  // Make sure we can set the mode
                AndorSDK3DeviceNativeWrapper.AT_SetEnumIndex(hndl, SimplePreAmpGainControl, dynamicRangeSettings[value]);
                currentDynamicRange = value;
            }
        }

        public ArrayList DynamicRanges
        {
            get
            {
                ArrayList modes = new ArrayList();

                dynamicRangeSettings = new List<int>();

                int count = 0;
                AndorSDK3DeviceNativeWrapper.AT_GetEnumCount(hndl, SimplePreAmpGainControl, out count);

                // No availability check is made here, so every SDK index appears and each list
                // position equals its SDK index.
                for (int x = 0; x < count; x++)
                {
                    StringBuilder enumString = new StringBuilder(64, 64);
                    AndorSDK3DeviceNativeWrapper.AT_GetEnumStringByIndex(hndl, SimplePreAmpGainControl, x, enumString, 64);
                    modes.Add(enumString.ToString());
                    dynamicRangeSettings.Add(x);
                }

                return modes;
            }
        }

        public short ShutterMode
        {
            get
            {
                return currentShutterMode;
            }
            set
            {
                // Reading ShutterModes first rebuilds shutterModeSettings and takes account of
                // whether the shuttering feature is readable.
                var modes = ShutterModes; // Make sure we can set the mode
                AndorSDK3DeviceNativeWrapper.AT_SetEnumIndex(hndl, ElectronicShutteringMode, shutterModeSettings[value]);
                currentShutterMode = value;
            }
        }

        public ArrayList ShutterModes
        {
            get
            {
                ArrayList modes = new ArrayList();

                shutterModeSettings = new List<int>();

                if (HasShutter)
                {
                    int count = 0;
                    AndorSDK3DeviceNativeWrapper.AT_GetEnumCount(hndl, ElectronicShutteringMode, out count);

                    for (int x = 0; x < count; x++)
                    {
                        StringBuilder enumString = new StringBuilder(64, 64);
                        AndorSDK3DeviceNativeWrapper.AT_GetEnumStringByIndex(hndl, ElectronicShutteringMode, x, enumString, 64);
                        modes.Add(enumString.ToString());
                        shutterModeSettings.Add(x);
                    }
                }
                else
                {
                    // With no readable shuttering feature, the list holds a single placeholder
                    // entry mapped to -1.
                    modes.Add("No Shutter");
                    shutterModeSettings.Add(-1);
                }

                return modes;
            }
        }

        public bool HasShutter
        {
            get
            {
                int isReadable;
                // Tests whether the ElectronicShutteringMode feature is readable, which is not the
                // same as checking for a physical shutter. Only 1 counts as readable.
                AndorSDK3DeviceNativeWrapper.AT_IsReadable(hndl, ElectronicShutteringMode, out isReadable);
                tl.LogMessage("HasShutter Get", (isReadable == 1).ToString());
                return (isReadable == 1);
            }
        }

        public double HeatSinkTemperature
        {
            get
            {
                throw new ASCOM.PropertyNotImplementedException("HeatSinkTemperature", false);
            }
        }

        public object ImageArray
        {
            get
            {
                // Reading ImageReady here also updates `lastImageReady`, so the first check after
                // a change is logged.
                if (!ImageReady)
                {
                    tl.LogMessage("ImageArray Get", "Throwing InvalidOperationException because of a call to ImageArray before the first image has been taken!");
                    throw new ASCOM.InvalidOperationException("Call to ImageArray before the first image has been taken!");
                }

                // NumX and NumY are read now. They must still match the values used when the
                // worker sized `lastImage`, or the index below goes past the end of the array or
                // misses pixels.
                int cols = NumX;
                int rows = NumY;

                tl.LogMessage("ImageArray Get", "Start");
                int[,] imageArray = new int[cols, rows];
                for (int col = 0; col < imageArray.GetLength(0); col++)
                {
                    for (int row = 0; row < imageArray.GetLength(1); row++)
                    {
                        // Rows are reversed when copying. With NumX = 4 and NumY = 3, element
                        // [1,0] takes lastImage[(3-1-0)*4+1] = lastImage[9], the second pixel of
                        // the last converted row.
                        imageArray[col, row] = lastImage[((rows - 1 - row) * cols) + col];
                    }
                }
                tl.LogMessage("ImageArray Get", "End");

                return imageArray;
            }
        }

        public object ImageArrayVariant
        {
            get
            {
                if (!ImageReady)
                {
                    tl.LogMessage("ImageArrayVariant Get", "Throwing InvalidOperationException because of a call to ImageArrayVariant before the first image has been taken!");
                    throw new ASCOM.InvalidOperationException("Call to ImageArrayVariant before the first image has been taken!");
                }
                tl.LogMessage("ImageArrayVariant Get", "Start");

                int cols = NumX;
                int rows = NumY;

                // Same layout and row reversal as ImageArray, but each pixel is boxed as an object
                // for clients that want a variant array.
                object[,] imageArray = new object[cols, rows];
                for (int col = 0; col < imageArray.GetLength(0); col++)
                {
                    for (int row = 0; row < imageArray.GetLength(1); row++)
                    {
                        imageArray[col, row] = lastImage[((rows - 1 - row) * cols) + col];
                    }
                }

                tl.LogMessage("ImageArrayVariant Get", "End");

                return imageArray;
            }
        }

        private int RegisterRead(int address)
        {
            // The address must be set before the RegisterRead command runs, and RegisterValue only
            // holds the result after that command. The return codes are not checked.
            AndorSDK3DeviceNativeWrapper.AT_SetInt(hndl, "RegisterAddress", address);
            AndorSDK3DeviceNativeWrapper.AT_Command(hndl, "RegisterRead");
            long value;
            AndorSDK3DeviceNativeWrapper.AT_GetInt(hndl, "RegisterValue", out value);
            return (int)value;
        }

        private void RegisterWrite(int address, int value)
        {
            // Address and value are both set before the RegisterWrite command, which is the step
            // that applies them.
            AndorSDK3DeviceNativeWrapper.AT_SetInt(hndl, "RegisterAddress", address);
            AndorSDK3DeviceNativeWrapper.AT_SetInt(hndl, "RegisterValue", value);
            AndorSDK3DeviceNativeWrapper.AT_Command(hndl, "RegisterWrite");
        }

        private void LogRegister(String description, int address)
        {
            // Reads the register and logs its value with a description under the "DEBUG"
            // identifier.
            tl.LogMessage("DEBUG", description + " " + RegisterRead(address));
        }

        public bool ImageReady
        {
            get
            {
                // Logs only when the value differs from the previous read, so a client polling in
                // a loop adds one log line per change rather than one per poll.
                if (cameraImageReady != lastImageReady)
                {
                    tl.LogMessage("ImageReady Get", cameraImageReady.ToString());

                }

                lastImageReady = cameraImageReady;
                return cameraImageReady;
            }
        }

        public bool IsPulseGuiding
        {
            get
            {
                tl.LogMessage("IsPulseGuiding Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("IsPulseGuiding", false);
            }
        }

        public double LastExposureDuration
        {
            get
            {
                // Throws until an image is ready, and this includes the time while a later
                // exposure is running, because StartExposure clears the flag.
                if (!cameraImageReady)
                {
                    tl.LogMessage("LastExposureDuration Get", "Throwing InvalidOperationException because of a call to LastExposureDuration before the first image has been taken!");
                    throw new ASCOM.InvalidOperationException("Call to LastExposureDuration before the first image has been taken!");
                }
                tl.LogMessage("LastExposureDuration Get", cameraLastExposureDuration.ToString());
                return cameraLastExposureDuration;
            }
        }

        public string LastExposureStartTime
        {
            get
            {
                // Uses the same ready flag as LastExposureDuration, so the start time of an
                // earlier frame cannot be read during a later exposure.
                if (!cameraImageReady)
                {
                    tl.LogMessage("LastExposureStartTime Get", "Throwing InvalidOperationException because of a call to LastExposureStartTime before the first image has been taken!");
                    throw new ASCOM.InvalidOperationException("Call to LastExposureStartTime before the first image has been taken!");
                }

                // UTC with no zone suffix, to whole seconds.
                string exposureStartString = exposureStart.ToString("yyyy-MM-ddTHH:mm:ss");
                tl.LogMessage("LastExposureStartTime Get", exposureStartString);
                return exposureStartString;
            }
        }

        public int MaxADU
        {
            get
            {
                tl.LogMessage("MaxADU Get", "20000");
                // A fixed value, not read from the camera.
                return 20000;
            }
        }

        public short MaxBinX
        {
            get
            {
                long maxbin;
                // The largest value the AOIHBIN integer feature allows, narrowed from long to
                // short.
                AndorSDK3DeviceNativeWrapper.AT_GetIntMax(hndl, "AOIHBIN", out maxbin);
                tl.LogMessage("MaxBinX Get", maxbin.ToString());
                return (short)maxbin;
            }
        }

        public short MaxBinY
        {
            get
            {
                long maxbin;
                AndorSDK3DeviceNativeWrapper.AT_GetIntMax(hndl, "AOIVBIN", out maxbin);
                tl.LogMessage("MaxBinY Get", maxbin.ToString());
                return (short)maxbin;
            }
        }

        public int NumX
        {
            // Plain auto-properties that stay 0 until a client sets them. StartExposure writes
            // them to AOIWidth and AOIHeight, and ExposeThread and both image array properties
            // size their buffers from them.
            get; set;
        }

        public int NumY
        {
            get; set;
        }

        public short PercentCompleted
        {
            get
            {
                tl.LogMessage("PercentCompleted Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("PercentCompleted", false);
            }
        }

        public double PixelSizeX
        {
            get
            {
                long width = 0;
                // Read with AT_GetInt and returned as a whole number.
                AndorSDK3DeviceNativeWrapper.AT_GetInt(hndl, "PixelWidth", out width);
                tl.LogMessage("PixelSizeX Get", width.ToString());
                return width;
            }
        }

        public double PixelSizeY
        {
            get
            {
                long height = 0;
                AndorSDK3DeviceNativeWrapper.AT_GetInt(hndl, "PixelHeight", out height);
                tl.LogMessage("PixelSizeY Get", height.ToString());
                return height;
            }
        }

        public void PulseGuide(GuideDirections Direction, int Duration)
        {
            tl.LogMessage("PulseGuide", "Not implemented");
            throw new ASCOM.MethodNotImplementedException("PulseGuide");
        }

        public short ReadoutMode
        {
            get
            {
                return currentReadoutMode;
            }
            set
            {
                // Reading ReadoutModes rebuilds readoutModeSettings, so positions follow the
                // readout rates that are available now.
                var modes = ReadoutModes; // Make sure we can set the mode
                int isWritable = 0;
                AndorSDK3DeviceNativeWrapper.AT_IsWritable(hndl, PixelReadoutRate, out isWritable);
                // If PixelReadoutRate is not writable, the request is dropped without an exception
                // and the cached position stays unchanged.
                if (isWritable == 1)
                {
                    AndorSDK3DeviceNativeWrapper.AT_SetEnumIndex(hndl, PixelReadoutRate, readoutModeSettings[value]);
                    currentReadoutMode = value;
                }
            }
        }

        public ArrayList ReadoutModes
        {
            get
            {
                ArrayList modes = new ArrayList();

                readoutModeSettings = new List<int>();

                int count = 0;
                AndorSDK3DeviceNativeWrapper.AT_GetEnumCount(hndl, PixelReadoutRate, out count);

                for (int x = 0; x < count; x++)
                {
                    int available = 0;
                    AndorSDK3DeviceNativeWrapper.AT_IsEnumIndexAvailable(hndl, PixelReadoutRate, x, out available);
                    // Only indices for which availability is exactly 1 are listed, so positions
                    // can differ from SDK indices, as with the trigger modes.
                    if (available == 1)
                    {
                        StringBuilder enumString = new StringBuilder(64, 64);
                        AndorSDK3DeviceNativeWrapper.AT_GetEnumStringByIndex(hndl, PixelReadoutRate, x, enumString, 64);
                        modes.Add(enumString.ToString());
                        readoutModeSettings.Add(x);
                    }
                }

                return modes;
            }
        }

        public string SensorName
        {
            get
            {
                tl.LogMessage("SensorName Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("SensorName", false);
            }
        }

        public SensorType SensorType
        {
            get
            {
                tl.LogMessage("SensorType Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("SensorType", false);
            }
        }

        /// <summary>
        /// Returns the current value of an enum feature as text, with the buffer sized by
        /// AT_GetStringMaxLength. It takes the handle as a parameter, which hides the field of the
        /// same name.
        /// </summary>
        private string GetEnumString(int hndl, string feature)
        {
            int index = 0;
            AndorSDK3DeviceNativeWrapper.AT_GetEnumIndex(hndl, feature, out index);
            Int32 maxLength = 0;
            AndorSDK3DeviceNativeWrapper.AT_GetStringMaxLength(hndl, feature, out maxLength);
            StringBuilder value = new StringBuilder(maxLength);
            AndorSDK3DeviceNativeWrapper.AT_GetEnumStringByIndex(hndl, feature, index, value, maxLength);

            return value.ToString();
        }

        public double SetCCDTemperature
        {
            get
            {
                return _SetCCDTemperature;
            }
            set
            {
                // Stored before UpdateCooler runs, because UpdateCooler reads the field. Setting
                // the target also applies it to the camera at once.
                _SetCCDTemperature = value;
                UpdateCooler();
            }
        }

        private void UpdateCooler()
        {
            // Cooling goes off if the target is exactly 20 or the cooler flag is false. Any other
            // target with the flag on switches cooling on.
            if (_SetCCDTemperature == 20 || _CoolerOn == false)
            {
                AndorSDK3DeviceNativeWrapper.AT_SetBool(hndl, "SensorCooling", 0);
                tl.LogMessage("CoolerUpdate ", "Requested " + _SetCCDTemperature + " Turning cooler off");
            }
            else
            {
                // Cooling is switched on even when no setpoint can be chosen below, so a camera
                // without a writable TemperatureControl keeps its own setpoint.
                AndorSDK3DeviceNativeWrapper.AT_SetBool(hndl, "SensorCooling", 1);
                int isWritable = 0;
                AndorSDK3DeviceNativeWrapper.AT_IsWritable(hndl, TemperatureCtrl, out isWritable);
                if (isWritable == 1)
                {
                    int numTemps = 0;
                    AndorSDK3DeviceNativeWrapper.AT_GetEnumCount(hndl, TemperatureCtrl, out numTemps);
                    // Starts at 999, so entries more than 999 degrees from the target are never
                    // chosen, and index 0 is written if none is closer or the list is empty.
                    double minTempDiff = 999;
                    int minTempDiffIndex = 0;
                    string minTempDiffString = "";
                    for (int x = 0; x < numTemps; x++)
                    {
                        StringBuilder enumString = new StringBuilder();
                        AndorSDK3DeviceNativeWrapper.AT_GetEnumStringByIndex(hndl, TemperatureCtrl, x, enumString, 64);
                        // Fudge the decimal sep.
                        NumberFormatInfo provider = new NumberFormatInfo();
                        provider.NumberDecimalSeparator = ".";
                        provider.NumberGroupSeparator = ",";
                        double val = double.Parse(enumString.ToString(), provider);
                        double d = Math.Abs(_SetCCDTemperature - val);
                        tl.LogMessage("CoolerUpdate Set ", "Index " + x + " Value " + enumString.ToString() + " " + val + " Diff: " + d);
                        // Strict less-than keeps the first of two equally near entries. For a
                        // target of -25 with entries -10, -20 and -30, the differences are 15, 5
                        // and 5, so index 1 (-20) is chosen.
                        if (d < minTempDiff)
                        {
                            minTempDiff = d;
                            minTempDiffIndex = x;
                            minTempDiffString = enumString.ToString();
                        }
                    }
                    tl.LogMessage("CoolerUpdate Set ", "Requested " + _SetCCDTemperature + " Actual " + minTempDiffString);
                    AndorSDK3DeviceNativeWrapper.AT_SetEnumIndex(hndl, TemperatureCtrl, minTempDiffIndex);
                }
                else
                {
                    tl.LogMessage("CoolerUpdate Set ", "TemperatureControl is not writable");
                }
            }
        }

        private bool SetAndLogInt(String feature, long value)
        {
            // Reads the current value before writing, so the result reports whether a change was
            // requested. The SDK return code of the write is only logged.
            long cameraValue = 0;
            AndorSDK3DeviceNativeWrapper.AT_GetInt(hndl, feature, out cameraValue);
            int returnValue = AndorSDK3DeviceNativeWrapper.AT_SetInt(hndl, feature, value);
            tl.LogMessage("Setting " + feature, "Value " + value + " Return " + returnValue);

            return !(cameraValue == value);
        }

        public void StartExposure(double Duration, bool Light)
        {
            // Only negative durations are rejected here. Other limits are left to the camera when
            // ExposureTime is written.
            if (Duration < 0.0) throw new InvalidValueException("StartExposure", Duration.ToString(), "0.0 upwards");

            cameraLastExposureDuration = Duration;
            // Cleared before the camera is set up, so ImageReady and the LastExposure properties
            // stay unavailable until the new frame is done.
            cameraImageReady = false;

            // UTC, as the interface defines it, taken before the camera settings are written and
            // before acquisition starts.
            exposureStart = DateTime.UtcNow;

            AndorSDK3DeviceNativeWrapper.AT_SetFloat(hndl, "ExposureTime", Duration);
            // The results of SetAndLogInt are ignored, and the camera's return codes are only
            // logged, so a rejected region does not stop the exposure.
            SetAndLogInt("AOIHBin", BinX);
            SetAndLogInt("AOIVBin", BinY);
            SetAndLogInt("AOIWidth", NumX);
            SetAndLogInt("AOIHeight", NumY);
            // AOILeft and AOITop are 1-based and in unbinned pixels, while StartX and StartY are
            // 0-based and binned. StartX = 10 with BinX = 2, for example, gives AOILeft = 21.
            SetAndLogInt("AOILeft", (StartX * BinX) + 1);
            SetAndLogInt("AOITop", (StartY * BinY) + 1);

            tl.LogMessage("StartExposure", Duration.ToString() + " " + Light.ToString());
            // If AcquisitionStart fails, the error is only logged. No exception is thrown, the
            // state stays as it was, and ImageReady remains false.
            int rc = AndorSDK3DeviceNativeWrapper.AT_Command(hndl, "AcquisitionStart");
            if (rc == AndorSDK3DeviceNativeWrapper.AT_SUCCESS)
            {
                // Set before the worker starts, so a frame that ends at once leaves the state idle.
                cameraState = CameraStates.cameraExposing;
                // ExposeThread is static, so the instance is passed as the thread parameter.
                worker = new Thread(ExposeThread);
                worker.Start(this);
            }
            else tl.LogMessage("Error starting acquisition", rc.ToString());
        }

        public int StartX
        {
            // Binned, 0-based start column. StartExposure converts it to the camera's 1-based
            // unbinned AOILeft.
            get; set;
        }

        public int StartY
        {
            get; set;
        }

        public void StopExposure()
        {
            int rc;

            // Same steps as AbortExposure. Whether an image becomes ready is decided by the worker
            // when its wait returns.
            rc = AndorSDK3DeviceNativeWrapper.AT_Command(hndl, "AcquisitionStop");
            tl.LogMessage("StopExposure", "AcquisitionStop " + rc);

            rc = AndorSDK3DeviceNativeWrapper.AT_Flush(hndl);
            tl.LogMessage("StopExposure", "Flush " + rc);
        }

        #endregion

        #region ASCOM Registration

        // This code is mostly from  the old Helper (Helper 2 is now used) and it is inserted to make the 
        // driver work with ASCOM Pre 6.0 e.g. Schedulers. It should not need any further work. Please do not
        // change the Driver ID for reasons discussed in the Wiki. If you do change it your driver will
        // appear as a new driver instance in any applications that use drivers.

        // Although this code is complete and we believe it works, you need do nothing with it.
        // It is needed because ASCOM applications prior to Platform 6.0.0 will not pick the 
        // driver from its assembly description, but require additional code to do so.

        // Register or unregister driver for ASCOM. This is harmless if already
        // registered or unregistered. 
        //
        private static void RegUnregASCOM(bool bRegister)
        {
            // Registers under the Camera device type with `driverID` and `driverDescription`, or
            // removes that entry.
            using (var P = new ASCOM.Utilities.Profile())
            {
                P.DeviceType = "Camera";
                if (bRegister)
                {
                    P.Register(driverID, driverDescription);
                }
                else
                {
                    P.Unregister(driverID);
                }
            }
        }

        /// <summary>
        /// Run during COM registration and unregistration. The Type argument is not used.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            RegUnregASCOM(true);
        }

        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            RegUnregASCOM(false);
        }

        #endregion

        #region Private properties and methods
        // here are some useful properties and methods that can be used as required
        // to help with driver development

        #region ASCOM Registration

        private bool IsConnected
        {
            get
            {
                return connectedState;
            }
        }

        /// <summary>
        /// Use this function to throw an exception if we aren't connected to the hardware
        /// </summary>
        /// <param name="message"></param>
        private void CheckConnected(string message)
        {
            // Throws NotConnectedException when no camera handle is open. Only the Command*
            // methods call it.
            if (!IsConnected)
            {
                throw new NotConnectedException(message);
            }
        }

        #endregion

        /// <summary>
        /// Static because it reads from the system handle. It needs the libraries to be initialised
        /// but no open camera.
        /// </summary>
        static string GetSoftwareVersion()
        {
            StringBuilder value = new StringBuilder(64);
            AndorSDK3DeviceNativeWrapper.AT_GetString(AndorSDK3DeviceNativeWrapper.AT_HANDLE_SYSTEM, "SoftwareVersion", value, 64);
            return value.ToString();
        }

        private string GetString(string feature)
        {
            // Reads a string feature of the open camera into a buffer whose length is given to the
            // SDK as 64.
            StringBuilder value = new StringBuilder(64);
            AndorSDK3DeviceNativeWrapper.AT_GetString(hndl, feature, value, 64);
            return value.ToString();
        }

        /// <summary>
        /// These strings are both SDK feature names and the value names in the profile, so renaming
        /// one changes the camera feature and where its setting is stored.
        /// </summary>
        const string ElectronicShutteringMode = "ElectronicShutteringMode";
        const string TrigMode = "TriggerMode";
        const string TemperatureCtrl = "TemperatureControl";
        const string PixelReadoutRate = "PixelReadoutRate";
        const string SimplePreAmpGainControl = "SimplePreAmpGainControl";
        const string BaselineClampSwitch = "BaselineClamp";
        const string SpuriousNoiseFilterSwitch = "SpuriousNoiseFilter";
        const string OverlapSwitch = "Overlap";

        internal void ReadProfile()
        {
            using (Profile driverProfile = new Profile())
            {
                driverProfile.DeviceType = "Camera";
                // The camera name read from the open camera becomes the profile subkey, so
                // settings are kept separately for each model name.
                string cameraName = GetString("CameraName");
                // Stored values are positions in the mode lists, not SDK indices, and they are
                // keyed by camera name so each model keeps its own settings. Missing values
                // default to the first entry, the baseline clamp keeps the camera's own setting
                // and the noise filter defaults to on.
                ShutterMode = Convert.ToInt16(driverProfile.GetValue(driverID, ElectronicShutteringMode, cameraName, "0"));
                // Each setter writes to the camera straight away. A stored position beyond the
                // current list throws ArgumentOutOfRangeException, and a non-numeric value makes
                // Convert.ToInt16 throw FormatException.
                TriggerMode = Convert.ToInt16(driverProfile.GetValue(driverID, TrigMode, cameraName, "0"));
                ReadoutMode = Convert.ToInt16(driverProfile.GetValue(driverID, PixelReadoutRate, cameraName, "0"));
                DynamicRange = Convert.ToInt16(driverProfile.GetValue(driverID, SimplePreAmpGainControl, cameraName, "0"));
                // The default is the camera's current clamp state, read before the lookup, so a
                // missing key writes back the value the camera already has.
                BaselineClamp = Convert.ToBoolean(driverProfile.GetValue(driverID, BaselineClampSwitch, cameraName, BaselineClamp.ToString()));
                SpuriousNoiseFilter = Convert.ToBoolean(driverProfile.GetValue(driverID, SpuriousNoiseFilterSwitch, cameraName, "True"));
            }
        }

        internal void WriteProfile()
        {
            using (Profile driverProfile = new Profile())
            {
                driverProfile.DeviceType = "Camera";
                string cameraName = GetString("CameraName");
                // Mode positions come from the cached fields, while the two booleans are read live
                // from the camera. They are stored as "True" or "False", which Convert.ToBoolean
                // in ReadProfile parses.
                driverProfile.WriteValue(driverID, ElectronicShutteringMode, ShutterMode.ToString(), cameraName);
                driverProfile.WriteValue(driverID, TrigMode, TriggerMode.ToString(), cameraName);
                driverProfile.WriteValue(driverID, PixelReadoutRate, ReadoutMode.ToString(), cameraName);
                driverProfile.WriteValue(driverID, SimplePreAmpGainControl, DynamicRange.ToString(), cameraName);
                driverProfile.WriteValue(driverID, BaselineClampSwitch, BaselineClamp.ToString(), cameraName);
                driverProfile.WriteValue(driverID, SpuriousNoiseFilterSwitch, SpuriousNoiseFilter.ToString(), cameraName);
            }
        }

        internal static void LogMessage(string identifier, string message, params object[] args)
        {
            // Formats the message with string.Format, so braces in `message` are read as
            // placeholders. The result goes to the shared static logger.
            var msg = string.Format(message, args);
            tl.LogMessage(identifier, msg);
        }

        internal string GetInformation()
        {
            StringBuilder status = new StringBuilder();

            // Builds four labelled lines from the open camera and the system handle, one for each
            // item.
            status.AppendLine("Camera Model : " + GetString("CameraModel"));
            status.AppendLine("Camera Serial : " + GetString("SerialNumber"));
            status.AppendLine("SDK Version : " + GetSoftwareVersion());
            status.AppendLine("Firmware Version : " + GetString("FirmwareVersion"));

            return status.ToString();
        }
        #endregion

        static void ExposeThread(object param)
        {
            // Runs on the worker thread started by StartExposure. It reads and writes the
            // instance's fields directly.
            Camera cam = param as Camera;

            long imageSizeBytes = 0;

            // The buffer size comes from the camera's ImageSizeBytes, which reflects the region
            // and binning already written by StartExposure.
            AndorSDK3DeviceNativeWrapper.AT_GetInt(cam.hndl, "ImageSizeBytes", out imageSizeBytes);
            // Pinning keeps the managed array at a fixed address, so the SDK can write into it
            // after AT_QueueBuffer returns. It stays pinned until the wait and conversion are
            // done.
            GCHandle pinnedBuffer = GCHandle.Alloc(new byte[imageSizeBytes], GCHandleType.Pinned);
            IntPtr bufferAddress = pinnedBuffer.AddrOfPinnedObject();
            tl.LogMessage("ImageSizeBytes", imageSizeBytes.ToString());

            // The buffer must be queued before AT_WaitBuffer, which returns the address of a
            // filled buffer. The return code is only logged.
            int rc = AndorSDK3DeviceNativeWrapper.AT_QueueBuffer(cam.hndl, bufferAddress, (int)imageSizeBytes);
            tl.LogMessage("Queuing Buffer", rc.ToString());

            const uint TIMEOUT_VALUE = 0xFFFFFFFF;

            IntPtr retrievedBufferAddress;
            int retrievedBufferSize = 0;
            rc = AndorSDK3DeviceNativeWrapper.AT_WaitBuffer(cam.hndl, out retrievedBufferAddress, out retrievedBufferSize, TIMEOUT_VALUE);

            bool imageReady = false;

            tl.LogMessage("Wait Buffer", rc.ToString());
            // Only a successful wait produces an image. On any other result the flag stays false,
            // and the cleanup below still runs.
            if (rc == AndorSDK3DeviceNativeWrapper.AT_SUCCESS)
            {
                long aoiStride = 0;
                // The stride is the number of bytes per row in the camera buffer, padding
                // included. AT_ConvertBuffer needs it to find the start of each row.
                rc = AndorSDK3DeviceNativeWrapper.AT_GetInt(cam.hndl, "AOIStride", out aoiStride);
                tl.LogMessage("Getting AOIStride", rc.ToString() + " value " + aoiStride);

                int pixelEncodingIndex = 0;
                rc = AndorSDK3DeviceNativeWrapper.AT_GetEnumIndex(cam.hndl, "PixelEncoding", out pixelEncodingIndex);
                tl.LogMessage("Getting PixelEncodingIndex", rc.ToString() + " value " + pixelEncodingIndex);

                StringBuilder pixelEncoding = new StringBuilder();
                // The encoding name tells AT_ConvertBuffer how the raw pixels are packed.
                rc = AndorSDK3DeviceNativeWrapper.AT_GetEnumStringByIndex(cam.hndl, "PixelEncoding", pixelEncodingIndex, pixelEncoding, 64);
                tl.LogMessage("Getting PixelEncoding", rc.ToString() + " value " + pixelEncoding);

                // Sized from the current NumX and NumY. These must match the AOIWidth and
                // AOIHeight written in StartExposure, or the conversion and the image array
                // properties go out of step.
                cam.lastImage = new int[cam.NumX * cam.NumY];
                GCHandle imagePinner = GCHandle.Alloc(cam.lastImage, GCHandleType.Pinned);
                IntPtr outputBuffer = imagePinner.AddrOfPinnedObject();
                // Converts to "Mono32", one 32-bit value per pixel, which matches the int elements
                // of `lastImage`.
                rc = AndorSDK3UtilityNativeWrapper.AT_ConvertBuffer(retrievedBufferAddress, outputBuffer, cam.NumX, cam.NumY, aoiStride, pixelEncoding.ToString(), "Mono32");
                tl.LogMessage("Convert Buffer", rc.ToString());

                // Unpinned as soon as the conversion returns, so the GC may move the array again
                // before clients read it.
                imagePinner.Free();
                imageReady = true;
            }
            // The frame buffer is released after conversion on success, and straight after the
            // failed wait otherwise.
            pinnedBuffer.Free();

            // Stopping and flushing happen on both success and failure, so the next StartExposure
            // begins with the camera stopped and no buffers queued.
            rc = AndorSDK3DeviceNativeWrapper.AT_Command(cam.hndl, "AcquisitionStop");
            tl.LogMessage("AcquisitionStop", rc.ToString());

            rc = AndorSDK3DeviceNativeWrapper.AT_Flush(cam.hndl);
            tl.LogMessage("Flush", rc.ToString());

            // The flags are written last, after stop and flush, so ImageReady turns true only once
            // `lastImage` is filled and the camera is stopped. The state becomes idle either way.
            cam.cameraImageReady = imageReady;
            cam.cameraState = CameraStates.cameraIdle;
            cam.worker = null;
        }
    }
}
