// Stand-in for the ASCOM Platform (ASCOM.DeviceInterface): the camera interface and the enums
// that src/Camera.cs and the example host name, with only the members they use.
using System.Collections;

namespace ASCOM.DeviceInterface
{
    public enum CameraStates
    {
        cameraIdle = 0,
        cameraExposing
    }

    public enum GuideDirections
    {
    }

    public enum SensorType
    {
    }

    /// <summary>
    /// The camera members that a client program calls through the interface.
    /// </summary>
    public interface ICameraV2
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        void SetupDialog();
        void Dispose();

        int CameraXSize { get; }
        int CameraYSize { get; }
        double PixelSizeX { get; }
        double PixelSizeY { get; }
        short MaxBinX { get; }
        short MaxBinY { get; }
        double ExposureMin { get; }
        double ExposureMax { get; }
        ArrayList ReadoutModes { get; }
        short ReadoutMode { get; set; }
        double CCDTemperature { get; }

        short BinX { get; set; }
        short BinY { get; set; }
        int NumX { get; set; }
        int NumY { get; set; }
        int StartX { get; set; }
        int StartY { get; set; }
        void StartExposure(double Duration, bool Light);
        CameraStates CameraState { get; }
        bool ImageReady { get; }
        double LastExposureDuration { get; }
        string LastExposureStartTime { get; }
        object ImageArray { get; }
    }
}
