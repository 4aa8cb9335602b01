// Example host: does what an ASCOM client program does with the camera driver, and no more.
// Usage: example [exposure seconds, default 0.5] [binning, default 1] [--setup]
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using ASCOM.DeviceInterface;
using ASCOM.SDK3;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        bool setup = args.Contains("--setup");
        string[] values = args.Where(arg => arg != "--setup").ToArray();
        double seconds = values.Length > 0 ? double.Parse(values[0], CultureInfo.InvariantCulture) : 0.5;
        short binning = values.Length > 1 ? short.Parse(values[1], CultureInfo.InvariantCulture) : (short)1;

        // Registration as regasm would do it, then the driver as a client creates it.
        Camera.RegisterASCOM(typeof(Camera));
        ICameraV2 camera = new Camera();
        try
        {
            camera.Connected = true;
            if (!camera.Connected)
            {
                Console.Error.WriteLine("No camera was found.");
                return 1;
            }
            if (setup)
                camera.SetupDialog();

            Console.WriteLine("Description:      " + camera.Description);
            Console.WriteLine("DriverInfo:       " + camera.DriverInfo);
            Console.WriteLine("DriverVersion:    " + camera.DriverVersion);
            Console.WriteLine("InterfaceVersion: " + camera.InterfaceVersion);
            Console.WriteLine("Sensor:           {0} x {1} pixels of {2} x {3} um", camera.CameraXSize, camera.CameraYSize, camera.PixelSizeX, camera.PixelSizeY);
            Console.WriteLine("Maximum binning:  {0} x {1}", camera.MaxBinX, camera.MaxBinY);
            Console.WriteLine("Exposure range:   {0} to {1} s", camera.ExposureMin, camera.ExposureMax);
            Console.WriteLine("Readout modes:    {0} (current: {1})", string.Join(", ", camera.ReadoutModes.ToArray()), camera.ReadoutModes[camera.ReadoutMode]);
            Console.WriteLine("CCDTemperature:   {0} C", camera.CCDTemperature);

            camera.BinX = binning;
            camera.BinY = binning;
            camera.NumX = camera.CameraXSize / binning;
            camera.NumY = camera.CameraYSize / binning;
            camera.StartX = 0;
            camera.StartY = 0;
            Console.WriteLine("Exposing {0} s at {1}x{1} binning...", seconds, binning);
            camera.StartExposure(seconds, true);
            while (!camera.ImageReady && camera.CameraState != CameraStates.cameraIdle)
                Thread.Sleep(50);
            if (!camera.ImageReady)
            {
                Console.Error.WriteLine("The exposure ended with no image.");
                return 1;
            }

            int[,] image = (int[,])camera.ImageArray;
            int width = image.GetLength(0), height = image.GetLength(1);
            int[] pixels = image.Cast<int>().ToArray();
            Console.WriteLine("LastExposureDuration:  " + camera.LastExposureDuration);
            Console.WriteLine("LastExposureStartTime: " + camera.LastExposureStartTime);
            Console.WriteLine("Image:            {0} x {1}, first [0,0] {2}, last [{3},{4}] {5}, minimum {6}, maximum {7}",
                width, height, image[0, 0], width - 1, height - 1, image[width - 1, height - 1], pixels.Min(), pixels.Max());
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Error: " + e.GetType().FullName + ": " + e.Message);
            return 2;
        }
        finally
        {
            camera.Connected = false;
            camera.Dispose();
        }
    }
}
