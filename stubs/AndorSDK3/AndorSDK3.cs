// Stand-in for Andor SDK3 (its device and utility libraries) and for the sCMOS camera behind it:
// a simulated camera, so the driver runs with neither the native SDK nor the hardware.
//
// Settings, read at AT_InitialiseLibrary: SDK3_SIM_CAMERAS, the number of cameras (default 1; 0
// means none), and SDK3_SIM_CAMERA_NAME, the camera's name (default "Simulated sCMOS"). On a name
// that contains Sona, Marana or Balor4k, BaselineClamp is the enum Off/Static/Dynamic and
// ElectronicShutteringMode is not readable. AT_Open gives a camera with every feature at its
// default value.
//
// AcquisitionStart begins one exposure of ExposureTime seconds. When that time has passed and a
// buffer is queued, AT_WaitBuffer writes the frame into it: rows of AOIStride bytes, top row
// first, one 16-bit little-endian value a pixel. Sensor pixel (x, y), counted from 1 like AOILeft
// and AOITop, reads
//     x + 2*y + round(1000 * exposure seconds)
// and a binned pixel is the sum of the sensor pixels it covers, clipped to 4095 in Mono12 and
// 65535 in Mono16. AcquisitionStop and AT_Flush make a waiting AT_WaitBuffer return an error.
//
// Calls never throw: they return AT_SUCCESS or one of this stand-in's error codes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AndorSDK3.Core
{
    public static class AndorSDK3DeviceNativeWrapper
    {
        public const int AT_SUCCESS = 0;
        public const int AT_HANDLE_SYSTEM = 1;
        public const int AT_HANDLE_UNINITIALISED = -1;

        internal const int NotInitialised = 1, NotImplemented = 2, NotReadable = 4, NotWritable = 5, OutOfRange = 6,
            IndexNotAvailable = 7, NoData = 11, InvalidHandle = 12, TimedOut = 13, InvalidSize = 15;

        // One lock for the library, so the exposure worker can wait while other threads call.
        internal static readonly object sdkLock = new object();
        static bool initialised;
        static int cameraCount;
        static string cameraName;
        static int nextHandle = 100;
        static readonly Dictionary<int, SimulatedCamera> cameras = new Dictionary<int, SimulatedCamera>();
        static readonly FeatureSet system = new FeatureSet();

        static AndorSDK3DeviceNativeWrapper()
        {
            system.Add("DeviceCount", "Int", 0).Computed = () => cameraCount;
            system.Add("SoftwareVersion", "String", 0).Text = "3.15.0 (simulated)";
        }

        public static int AT_InitialiseLibrary()
        {
            lock (sdkLock)
            {
                if (!int.TryParse(Environment.GetEnvironmentVariable("SDK3_SIM_CAMERAS"), out cameraCount))
                    cameraCount = 1;
                cameraName = Environment.GetEnvironmentVariable("SDK3_SIM_CAMERA_NAME") ?? "Simulated sCMOS";
                initialised = true;
                return AT_SUCCESS;
            }
        }

        public static int AT_FinaliseLibrary()
        {
            lock (sdkLock)
            {
                foreach (int handle in cameras.Keys.ToList())
                    AT_Close(handle);
                initialised = false;
                return AT_SUCCESS;
            }
        }

        public static int AT_Open(int cameraIndex, out int hndl)
        {
            hndl = AT_HANDLE_UNINITIALISED;
            lock (sdkLock)
            {
                if (!initialised)
                    return NotInitialised;
                if (cameraIndex < 0 || cameraIndex >= cameraCount)
                    return OutOfRange;
                hndl = nextHandle++;
                cameras[hndl] = new SimulatedCamera(cameraIndex, cameraName);
                return AT_SUCCESS;
            }
        }

        public static int AT_Close(int hndl)
        {
            lock (sdkLock)
            {
                SimulatedCamera camera;
                if (!cameras.TryGetValue(hndl, out camera))
                    return InvalidHandle;
                camera.Interrupt(true);
                cameras.Remove(hndl);
                return AT_SUCCESS;
            }
        }

        static FeatureSet Find(int hndl)
        {
            SimulatedCamera camera;
            if (!initialised)
                return null;
            if (hndl == AT_HANDLE_SYSTEM)
                return system;
            return cameras.TryGetValue(hndl, out camera) ? camera : null;
        }

        /// <summary>Finds a feature of the given kind; "" takes any kind.</summary>
        static int Lookup(int hndl, string name, string kind, out Feature feature)
        {
            feature = null;
            FeatureSet set = Find(hndl);
            if (set == null)
                return InvalidHandle;
            if (!set.Features.TryGetValue(name, out feature) || (kind != "" && feature.Kind != kind))
                return NotImplemented;
            return AT_SUCCESS;
        }

        static int Read(int hndl, string name, string kind, out double value)
        {
            value = 0;
            lock (sdkLock)
            {
                Feature feature;
                int rc = Lookup(hndl, name, kind, out feature);
                if (rc == AT_SUCCESS && !feature.Readable())
                    rc = NotReadable;
                if (rc == AT_SUCCESS)
                    value = feature.Get();
                return rc;
            }
        }

        static int Write(int hndl, string name, string kind, double value)
        {
            lock (sdkLock)
            {
                Feature feature;
                int rc = Lookup(hndl, name, kind, out feature);
                if (rc != AT_SUCCESS)
                    return rc;
                if (feature.Computed != null || !feature.Writable())
                    return NotWritable;
                if (value < feature.Min() || value > feature.Max())
                    return OutOfRange;
                if (kind == "Enum" && !feature.Available((int)value))
                    return IndexNotAvailable;
                feature.Value = value;
                if (feature.Written != null)
                    feature.Written();
                return AT_SUCCESS;
            }
        }

        static int Range(int hndl, string name, string kind, bool max, out double value)
        {
            value = 0;
            lock (sdkLock)
            {
                Feature feature;
                int rc = Lookup(hndl, name, kind, out feature);
                if (rc == AT_SUCCESS)
                    value = max ? feature.Max() : feature.Min();
                return rc;
            }
        }

        /// <summary>Writes text into value, at most length - 1 characters, as into a C buffer of that length.</summary>
        static void Copy(string text, StringBuilder value, int length)
        {
            value.Clear();
            value.Append(text, 0, Math.Max(0, Math.Min(text.Length, length - 1)));
        }

        public static int AT_GetInt(int hndl, string feature, out long value)
        {
            double read;
            int rc = Read(hndl, feature, "Int", out read);
            value = (long)read;
            return rc;
        }

        public static int AT_SetInt(int hndl, string feature, long value)
        {
            return Write(hndl, feature, "Int", value);
        }

        public static int AT_GetIntMax(int hndl, string feature, out long value)
        {
            double max;
            int rc = Range(hndl, feature, "Int", true, out max);
            value = (long)max;
            return rc;
        }

        public static int AT_GetFloat(int hndl, string feature, out double value)
        {
            return Read(hndl, feature, "Float", out value);
        }

        public static int AT_SetFloat(int hndl, string feature, double value)
        {
            return Write(hndl, feature, "Float", value);
        }

        public static int AT_GetFloatMin(int hndl, string feature, out double value)
        {
            return Range(hndl, feature, "Float", false, out value);
        }

        public static int AT_GetFloatMax(int hndl, string feature, out double value)
        {
            return Range(hndl, feature, "Float", true, out value);
        }

        public static int AT_GetBool(int hndl, string feature, out int value)
        {
            double read;
            int rc = Read(hndl, feature, "Bool", out read);
            value = (int)read;
            return rc;
        }

        public static int AT_SetBool(int hndl, string feature, int value)
        {
            return Write(hndl, feature, "Bool", value);
        }

        public static int AT_GetEnumIndex(int hndl, string feature, out int value)
        {
            double read;
            int rc = Read(hndl, feature, "Enum", out read);
            value = (int)read;
            return rc;
        }

        public static int AT_SetEnumIndex(int hndl, string feature, int value)
        {
            return Write(hndl, feature, "Enum", value);
        }

        public static int AT_SetEnumString(int hndl, string feature, string value)
        {
            int index;
            lock (sdkLock)
            {
                Feature found;
                int rc = Lookup(hndl, feature, "Enum", out found);
                if (rc != AT_SUCCESS)
                    return rc;
                index = Array.FindIndex(found.Entries, entry => string.Equals(entry, value, StringComparison.OrdinalIgnoreCase));
            }
            return index < 0 ? OutOfRange : Write(hndl, feature, "Enum", index);
        }

        public static int AT_GetEnumCount(int hndl, string feature, out int count)
        {
            count = 0;
            lock (sdkLock)
            {
                Feature found;
                int rc = Lookup(hndl, feature, "Enum", out found);
                if (rc == AT_SUCCESS)
                    count = found.Entries.Length;
                return rc;
            }
        }

        public static int AT_GetEnumStringByIndex(int hndl, string feature, int index, StringBuilder value, int length)
        {
            value.Clear();
            lock (sdkLock)
            {
                Feature found;
                int rc = Lookup(hndl, feature, "Enum", out found);
                if (rc == AT_SUCCESS && (index < 0 || index >= found.Entries.Length))
                    rc = OutOfRange;
                if (rc == AT_SUCCESS)
                    Copy(found.Entries[index], value, length);
                return rc;
            }
        }

        public static int AT_IsEnumIndexAvailable(int hndl, string feature, int index, out int available)
        {
            available = 0;
            lock (sdkLock)
            {
                Feature found;
                int rc = Lookup(hndl, feature, "Enum", out found);
                if (rc == AT_SUCCESS && (index < 0 || index >= found.Entries.Length))
                    rc = OutOfRange;
                if (rc == AT_SUCCESS)
                    available = found.Available(index) ? 1 : 0;
                return rc;
            }
        }

        public static int AT_IsReadable(int hndl, string feature, out int readable)
        {
            readable = 0;
            lock (sdkLock)
            {
                Feature found;
                int rc = Lookup(hndl, feature, "", out found);
                if (rc == AT_SUCCESS)
                    readable = found.Readable() ? 1 : 0;
                return rc;
            }
        }

        public static int AT_IsWritable(int hndl, string feature, out int writable)
        {
            writable = 0;
            lock (sdkLock)
            {
                Feature found;
                int rc = Lookup(hndl, feature, "", out found);
                if (rc == AT_SUCCESS)
                    writable = (found.Computed == null && found.Kind != "String" && found.Writable()) ? 1 : 0;
                return rc;
            }
        }

        public static int AT_GetString(int hndl, string feature, StringBuilder value, int length)
        {
            value.Clear();
            lock (sdkLock)
            {
                Feature found;
                int rc = Lookup(hndl, feature, "String", out found);
                if (rc == AT_SUCCESS)
                    Copy(found.Text, value, length);
                return rc;
            }
        }

        /// <summary>The longest value a string or enum feature can give, with room for the terminating NUL.</summary>
        public static int AT_GetStringMaxLength(int hndl, string feature, out int length)
        {
            length = 0;
            lock (sdkLock)
            {
                Feature found;
                int rc = Lookup(hndl, feature, "", out found);
                if (rc == AT_SUCCESS && found.Kind == "String")
                    length = 64;
                else if (rc == AT_SUCCESS && found.Kind == "Enum")
                    length = found.Entries.Max(entry => entry.Length) + 1;
                else if (rc == AT_SUCCESS)
                    rc = NotImplemented;
                return rc;
            }
        }

        public static int AT_Command(int hndl, string command)
        {
            lock (sdkLock)
            {
                SimulatedCamera camera = Find(hndl) as SimulatedCamera;
                if (camera == null)
                    return InvalidHandle;
                if (string.Equals(command, "AcquisitionStart", StringComparison.OrdinalIgnoreCase))
                    return camera.Start();
                if (string.Equals(command, "AcquisitionStop", StringComparison.OrdinalIgnoreCase))
                {
                    camera.Interrupt(true);
                    return AT_SUCCESS;
                }
                return NotImplemented;
            }
        }

        public static int AT_QueueBuffer(int hndl, IntPtr buffer, int size)
        {
            lock (sdkLock)
            {
                SimulatedCamera camera = Find(hndl) as SimulatedCamera;
                if (camera == null)
                    return InvalidHandle;
                if (size < camera.Int("ImageSizeBytes"))
                    return InvalidSize;
                camera.Buffers.Enqueue(new KeyValuePair<IntPtr, int>(buffer, size));
                Monitor.PulseAll(sdkLock);
                return AT_SUCCESS;
            }
        }

        public static int AT_Flush(int hndl)
        {
            lock (sdkLock)
            {
                SimulatedCamera camera = Find(hndl) as SimulatedCamera;
                if (camera == null)
                    return InvalidHandle;
                camera.Interrupt(false);
                return AT_SUCCESS;
            }
        }

        /// <summary>
        /// Waits, for at most timeout milliseconds (0xFFFFFFFF: no limit), until the exposure has
        /// ended and a buffer is queued, then writes the frame into the first queued buffer. Returns
        /// an error at once when acquisition is not running, and as soon as it is stopped or flushed.
        /// </summary>
        public static int AT_WaitBuffer(int hndl, out IntPtr buffer, out int size, uint timeout)
        {
            buffer = IntPtr.Zero;
            size = 0;
            lock (sdkLock)
            {
                SimulatedCamera camera = Find(hndl) as SimulatedCamera;
                if (camera == null)
                    return InvalidHandle;
                int interruptions = camera.Interruptions;
                DateTime deadline = timeout == uint.MaxValue ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(timeout);
                while (true)
                {
                    if (!camera.Acquiring || camera.Interruptions != interruptions)
                        return NoData;
                    DateTime now = DateTime.Now;
                    if (now >= camera.FrameDue && camera.Buffers.Count > 0)
                    {
                        KeyValuePair<IntPtr, int> queued = camera.Buffers.Dequeue();
                        camera.WriteFrame(queued.Key);
                        camera.Acquiring = false;
                        buffer = queued.Key;
                        size = queued.Value;
                        return AT_SUCCESS;
                    }
                    if (now >= deadline)
                        return TimedOut;
                    DateTime until = (camera.Buffers.Count > 0 && camera.FrameDue < deadline) ? camera.FrameDue : deadline;
                    int wait = until == DateTime.MaxValue ? Timeout.Infinite : (int)Math.Min(int.MaxValue, Math.Ceiling((until - now).TotalMilliseconds));
                    Monitor.Wait(sdkLock, wait);
                }
            }
        }
    }

    public static class AndorSDK3UtilityNativeWrapper
    {
        public static int AT_InitialiseUtilityLibrary()
        {
            return AndorSDK3DeviceNativeWrapper.AT_SUCCESS;
        }

        public static int AT_FinaliseUtilityLibrary()
        {
            return AndorSDK3DeviceNativeWrapper.AT_SUCCESS;
        }

        /// <summary>
        /// Converts Mono12 or Mono16 rows of stride bytes into Mono32: one 32-bit value a pixel,
        /// rows packed, each row's padding left out.
        /// </summary>
        public static int AT_ConvertBuffer(IntPtr input, IntPtr output, long width, long height, long stride, string inputEncoding, string outputEncoding)
        {
            if ((inputEncoding != "Mono12" && inputEncoding != "Mono16") || outputEncoding != "Mono32")
                return AndorSDK3DeviceNativeWrapper.NotImplemented;
            if (width < 0 || height < 0 || stride < width * 2)
                return AndorSDK3DeviceNativeWrapper.InvalidSize;
            short[] row = new short[width];
            int[] converted = new int[width];
            for (long y = 0; y < height; y++)
            {
                Marshal.Copy(new IntPtr(input.ToInt64() + y * stride), row, 0, (int)width);
                for (int x = 0; x < width; x++)
                    converted[x] = (ushort)row[x];
                Marshal.Copy(converted, 0, new IntPtr(output.ToInt64() + y * width * 4), (int)width);
            }
            return AndorSDK3DeviceNativeWrapper.AT_SUCCESS;
        }
    }

    /// <summary>One feature: Kind is Int, Float, Bool, Enum or String.</summary>
    class Feature
    {
        public string Kind;
        public double Value;            // an int, a float, a bool as 0 or 1, or an enum's index
        public string Text;             // a string feature's value
        public string[] Entries;        // an enum's entries
        public Func<double> Computed;   // a read-only value that follows from other features
        public Func<double> Min = () => 0, Max = () => double.MaxValue;
        public Func<bool> Readable = () => true, Writable = () => true;
        public Func<int, bool> Available = index => true;
        public Action Written;

        public double Get()
        {
            return Computed != null ? Computed() : Value;
        }
    }

    class FeatureSet
    {
        public readonly Dictionary<string, Feature> Features = new Dictionary<string, Feature>(StringComparer.OrdinalIgnoreCase);

        public Feature Add(string name, string kind, double value, params string[] entries)
        {
            Feature feature = new Feature { Kind = kind, Value = value, Entries = entries };
            if (kind == "Bool")
                feature.Max = () => 1;
            if (kind == "Enum")
                feature.Max = () => entries.Length - 1;
            Features[name] = feature;
            return feature;
        }

        public long Int(string name)
        {
            return (long)Features[name].Get();
        }

        public string Enum(string name)
        {
            return Features[name].Entries[(int)Features[name].Get()];
        }
    }

    class SimulatedCamera : FeatureSet
    {
        const int SensorWidth = 2560, SensorHeight = 2160;
        const double Ambient = 20;

        public bool Acquiring;
        public DateTime FrameDue;
        double frameExposure;
        public readonly Queue<KeyValuePair<IntPtr, int>> Buffers = new Queue<KeyValuePair<IntPtr, int>>();
        // Counts stops and flushes, so that a caller waiting for a frame sees one that happened.
        public int Interruptions;

        public SimulatedCamera(int index, string name)
        {
            bool gen2 = name.Contains("Sona") || name.Contains("Marana") || name.Contains("Balor4k");

            Add("CameraName", "String", 0).Text = name;
            Add("CameraModel", "String", 0).Text = "SIM-" + SensorWidth + "x" + SensorHeight;
            Add("SerialNumber", "String", 0).Text = "SIM" + (10001 + index);
            Add("FirmwareVersion", "String", 0).Text = "1.0.0";

            Add("SensorWidth", "Int", 0).Computed = () => SensorWidth;
            Add("SensorHeight", "Int", 0).Computed = () => SensorHeight;
            Add("PixelWidth", "Int", 0).Computed = () => 6;
            Add("PixelHeight", "Int", 0).Computed = () => 6;
            AddAoi("AOIHBin", "AOIWidth", "AOILeft", SensorWidth);
            AddAoi("AOIVBin", "AOIHeight", "AOITop", SensorHeight);
            // Each row is padded, so the stride is always longer than the row's 16-bit pixels.
            Add("AOIStride", "Int", 0).Computed = () => (2 * Int("AOIWidth") + 16) / 16 * 16;
            Add("ImageSizeBytes", "Int", 0).Computed = () => Int("AOIStride") * Int("AOIHeight");

            Feature exposure = Add("ExposureTime", "Float", 0.01);
            exposure.Min = () => 0.00001;
            exposure.Max = () => 30000;

            Add("SensorCooling", "Bool", 0);
            Add("TemperatureControl", "Enum", 0, "-15.00", "-20.00", "-25.00", "-30.00");
            Add("SensorTemperature", "Float", 0).Computed = () => Int("SensorCooling") == 1 ?
                double.Parse(Enum("TemperatureControl"), CultureInfo.InvariantCulture) : Ambient;

            Add("SpuriousNoiseFilter", "Bool", 0);
            if (gen2)
                Add("BaselineClamp", "Enum", name.Contains("Balor4k") ? 2 : 1, "Off", "Static", "Dynamic");
            else
                Add("BaselineClamp", "Bool", 1);

            Add("TriggerMode", "Enum", 0, "Internal", "Software", "External", "External Start", "External Exposure")
                .Available = i => i != 1;
            Feature readout = Add("PixelReadoutRate", "Enum", 0, "100 MHz", "200 MHz", "280 MHz");
            readout.Available = i => i != 1;
            readout.Writable = () => !Acquiring;
            Add("SimplePreAmpGainControl", "Enum", 0, "12-bit (high well capacity)", "12-bit (low noise)", "16-bit (low noise & high well capacity)");
            Add("PixelEncoding", "Enum", 0, "Mono12", "Mono16").Computed = () => Enum("SimplePreAmpGainControl").StartsWith("16-bit") ? 1 : 0;
            Add("ElectronicShutteringMode", "Enum", 0, "Rolling", "Global").Readable = () => !gen2;
        }

        /// <summary>
        /// Adds binning, size and start (counted from 1) for one axis. Changing the binning or the
        /// size moves the start, and if need be shrinks the size, so that the area stays on the sensor.
        /// </summary>
        void AddAoi(string bin, string size, string start, int sensor)
        {
            Action fit = () =>
            {
                Features[size].Value = Math.Min(Int(size), sensor / Int(bin));
                Features[start].Value = Math.Min(Int(start), sensor - Int(size) * Int(bin) + 1);
            };
            Feature binning = Add(bin, "Int", 1);
            binning.Min = () => 1;
            binning.Max = () => 8;
            binning.Written = fit;
            Feature length = Add(size, "Int", sensor);
            length.Min = () => 1;
            length.Max = () => sensor / Int(bin);
            length.Written = fit;
            Feature first = Add(start, "Int", 1);
            first.Min = () => 1;
            first.Max = () => sensor - Int(size) * Int(bin) + 1;
        }

        public int Start()
        {
            if (Acquiring)
                return AndorSDK3DeviceNativeWrapper.NotWritable;
            Acquiring = true;
            frameExposure = Features["ExposureTime"].Value;
            FrameDue = DateTime.Now.AddSeconds(frameExposure);
            return AndorSDK3DeviceNativeWrapper.AT_SUCCESS;
        }

        /// <summary>Stops acquisition, or only flushes the queued buffers; either wakes a waiting caller.</summary>
        public void Interrupt(bool stop)
        {
            if (stop)
                Acquiring = false;
            else
                Buffers.Clear();
            Interruptions++;
            Monitor.PulseAll(AndorSDK3DeviceNativeWrapper.sdkLock);
        }

        /// <summary>Writes the frame of the exposure that ended, by the formula at the top of this file.</summary>
        public void WriteFrame(IntPtr buffer)
        {
            long hbin = Int("AOIHBin"), vbin = Int("AOIVBin"), width = Int("AOIWidth"), height = Int("AOIHeight");
            long left = Int("AOILeft"), top = Int("AOITop"), stride = Int("AOIStride");
            long clip = Enum("PixelEncoding") == "Mono12" ? 4095 : 65535;
            long offset = (long)Math.Round(1000 * frameExposure);
            short[] row = new short[width];
            for (long j = 0; j < height; j++)
            {
                for (long i = 0; i < width; i++)
                {
                    long sum = 0;
                    for (long y = top + j * vbin; y < top + (j + 1) * vbin; y++)
                        for (long x = left + i * hbin; x < left + (i + 1) * hbin; x++)
                            sum += x + 2 * y + offset;
                    row[i] = (short)(ushort)Math.Min(sum, clip);
                }
                Marshal.Copy(row, 0, new IntPtr(buffer.ToInt64() + j * stride), (int)width);
            }
        }
    }
}
