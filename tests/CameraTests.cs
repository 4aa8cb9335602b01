/*
 * Exercises the ASCOM camera driver end to end, as a client would, against a simulated camera that
 * environment variables control and against the shared ASCOM profile store. xUnit builds a fresh
 * instance per test, so the constructor resets the process-wide settings and builds a new Camera.
 * Dispose stops any exposure and disconnects before the driver is disposed. Connect, Expose and
 * WaitIdle drive the driver. Simulated recomputes the pixel values the simulator should return,
 * and SdkIndex reads the camera's own enum state past the driver, so each check can compare the
 * driver's view with the hardware setting.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.SDK3;
using ASCOM.Utilities;
using AndorSDK3.Core;
using Xunit;

// One simulated camera and one stored profile serve every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives ASCOM.SDK3.Camera as a client program does, over the simulated camera and the stored
/// profile. Each test starts with the driver unregistered and its profile removed.
/// </summary>
public class CameraTests : IDisposable
{
    readonly Camera camera;

    public CameraTests()
    {
        // Environment variables are process-wide, so a camera count, camera name or time zone left
        // by an earlier test would otherwise carry into this one.
        Environment.SetEnvironmentVariable("SDK3_SIM_CAMERAS", null);
        Environment.SetEnvironmentVariable("SDK3_SIM_CAMERA_NAME", null);
        Environment.SetEnvironmentVariable("TZ", null);
        // Cached zone data is dropped so that clearing TZ takes effect for the next local-time
        // conversion.
        TimeZoneInfo.ClearCachedData();
        // Unregistering before the Camera is built means no test sees modes that a previous test
        // saved to the profile.
        Camera.UnregisterASCOM(typeof(Camera));
        camera = new Camera();
    }

    public void Dispose()
    {
        // An exposure's worker logs until it ends, so it must end before the logger goes.
        camera.AbortExposure();
        // If the abort has not brought the camera to idle within about a second, the teardown
        // fails rather than disconnecting under a running worker.
        WaitIdle();
        camera.Connected = false;
        camera.Dispose();
    }

    void Connect(string cameraName = null)
    {
        // The name is set before connecting because the simulated model is chosen at connection
        // time; null clears it and gives the default camera.
        Environment.SetEnvironmentVariable("SDK3_SIM_CAMERA_NAME", cameraName);
        camera.Connected = true;
        Assert.True(camera.Connected);
    }

    void WaitIdle()
    {
        // Polls at most 100 times at 10 ms, so an exposure gets about one second to finish.
        for (int wait = 0; wait < 100 && camera.CameraState != CameraStates.cameraIdle; wait++)
            Thread.Sleep(10);
        // Asserting after the loop turns a timeout into a test failure instead of a silent return.
        Assert.Equal(CameraStates.cameraIdle, camera.CameraState);
    }

    /// <summary>The camera's own value of an enum feature, read through the driver's handle.</summary>
    int SdkIndex(string feature)
    {
        // Reflection reaches the private handle field by its name, so renaming that field in
        // Camera breaks every caller of this helper.
        int hndl = (int)typeof(Camera).GetField("hndl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(camera);
        int index;
        // Checking the return code keeps a failed query from handing back an unset index.
        Assert.Equal(AndorSDK3DeviceNativeWrapper.AT_SUCCESS, AndorSDK3DeviceNativeWrapper.AT_GetEnumIndex(hndl, feature, out index));
        return index;
    }

    void Expose(double seconds, short binX, short binY, int startX, int startY, int numX, int numY)
    {
        camera.BinX = binX;
        camera.BinY = binY;
        camera.StartX = startX;
        camera.StartY = startY;
        camera.NumX = numX;
        camera.NumY = numY;
        // The second argument true asks for a light frame; StartX, StartY, NumX and NumY are in
        // binned pixels, as Simulated assumes.
        camera.StartExposure(seconds, true);
        WaitIdle();
    }

    /// <summary>
    /// The simulated camera's value for the binned pixel in frame column col and frame row row
    /// (top row first): the sum over the sensor pixels (x, y) it covers, counted from 1, of
    /// x + 2*y + round(1000 * seconds).
    /// </summary>
    static int Simulated(double seconds, int binX, int binY, int startX, int startY, int col, int row)
    {
        int sum = 0;
        // Sensor rows run from startY*binY + row*binY + 1 for binY rows. For example,
        // Simulated(0.01, 1, 1, 3, 2, 0, 1) covers only sensor pixel (4, 4), giving 4 + 8 + 10 =
        // 22.
        for (int y = startY * binY + row * binY + 1; y <= startY * binY + (row + 1) * binY; y++)
            for (int x = startX * binX + col * binX + 1; x <= startX * binX + (col + 1) * binX; x++)
                sum += x + 2 * y + (int)Math.Round(1000 * seconds);
        return sum;
    }

    [Fact]
    public void RegisterAddsTheDriverToTheProfileStoreAndUnregisterRemovesIt()
    {
        var profile = new Profile { DeviceType = "Camera" };
        Camera.RegisterASCOM(typeof(Camera));
        // The registered entry reads back as the driver's description, and reads back as null once
        // it is removed.
        Assert.Equal("Andor sCMOS (SDK3)", profile.GetValue("ASCOM.SDK3.Camera", "", null, null));
        Camera.UnregisterASCOM(typeof(Camera));
        Assert.Null(profile.GetValue("ASCOM.SDK3.Camera", "", null, null));
    }

    [Fact]
    public void ConnectsDisconnectsAndConnectsAgain_AndStaysDisconnectedWithNoCamera()
    {
        // With zero simulated cameras, setting Connected to true must leave the driver
        // disconnected without throwing.
        Environment.SetEnvironmentVariable("SDK3_SIM_CAMERAS", "0");
        camera.Connected = true;
        Assert.False(camera.Connected);

        Environment.SetEnvironmentVariable("SDK3_SIM_CAMERAS", "1");
        Connect();
        // 2560 by 2160 is the full sensor of the default simulated camera.
        Assert.Equal(2560, camera.CameraXSize);
        camera.Connected = false;
        Assert.False(camera.Connected);
        Connect();
        Assert.Equal(2160, camera.CameraYSize);
    }

    [Fact]
    public void ExposureGivesTheBinnedSubFrameWithTheLastRowFirst()
    {
        Connect();
        // A client that sets no binning gets 1x1, and its sub-frame where it asked for it.
        camera.StartX = 3;
        camera.StartY = 2;
        camera.NumX = camera.NumY = 2;
        camera.StartExposure(0.01, true);
        WaitIdle();
        // With NumY = 2, element [0, 0] must hold frame row 1, the bottom row, which shows that
        // rows come out last first.
        Assert.Equal(Simulated(0.01, 1, 1, 3, 2, 0, 1), ((int[,])camera.ImageArray)[0, 0]);

        // A zone away from UTC, so that a local start time falls outside the UTC window.
        Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
        TimeZoneInfo.ClearCachedData();
        // The window opens one second early because the time format keeps whole seconds, and
        // truncation could otherwise place the start before the window.
        DateTime before = DateTime.UtcNow.AddSeconds(-1);
        Expose(0.05, 2, 3, 10, 5, 100, 50);
        Assert.True(camera.ImageReady);
        Assert.Equal(0.05, camera.LastExposureDuration);
        DateTime start = DateTime.ParseExact(camera.LastExposureStartTime, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        Assert.InRange(start, before, DateTime.UtcNow);

        var image = (int[,])camera.ImageArray;
        var variant = (object[,])camera.ImageArrayVariant;
        // The first array index is the column, so the lengths are NumX = 100 and then NumY = 50.
        Assert.Equal(100, image.GetLength(0));
        Assert.Equal(50, image.GetLength(1));
        for (int x = 0; x < 100; x++)
            for (int y = 0; y < 50; y++)
            {
                // Array row y holds frame row 49 - y, so y = 0 is the last frame row.
                Assert.Equal(Simulated(0.05, 2, 3, 10, 5, x, 49 - y), image[x, y]);
                Assert.Equal(image[x, y], variant[x, y]);
            }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AbortAndStopEndALongExposureWithNoImage(bool abort)
    {
        Connect();
        camera.BinX = camera.BinY = 1;
        camera.NumX = camera.NumY = 10;
        // A 10 s exposure outlasts WaitIdle's one second, so reaching idle below can only come
        // from the abort or the stop.
        camera.StartExposure(10, true);
        Assert.Equal(CameraStates.cameraExposing, camera.CameraState);
        Thread.Sleep(100);
        if (abort)
            camera.AbortExposure();
        else
            camera.StopExposure();
        WaitIdle();
        // Neither ending leaves an image, not even the stop.
        Assert.False(camera.ImageReady);
    }

    [Fact]
    public void CoolingPicksTheNearestSetpoint_AndTwentyOrCoolerOffTurnsItOff()
    {
        Connect();
        // The driver rounds a requested temperature to the nearest setpoint: -18 reads back -20,
        // and -27.6 reads back -30, which is SDK TemperatureControl index 3.
        camera.SetCCDTemperature = -18;
        camera.CoolerOn = true;
        Assert.Equal(-20, camera.CCDTemperature);
        camera.SetCCDTemperature = -27.6;
        Assert.Equal(-30, camera.CCDTemperature);
        Assert.Equal(3, SdkIndex("TemperatureControl"));

        camera.SetCCDTemperature = 20;
        // A setpoint of 20 reads back 20, the same reading the cooler gives once it is turned off
        // at the end.
        Assert.Equal(20, camera.CCDTemperature);
        camera.SetCCDTemperature = -15;
        Assert.Equal(-15, camera.CCDTemperature);
        camera.CoolerOn = false;
        Assert.Equal(20, camera.CCDTemperature);
    }

    [Fact]
    public void ModeListsLeaveOutUnavailableIndicesAndAPositionSetsItsSdkIndex()
    {
        Connect();
        // Mode lists hold only the available SDK indices. Trigger position 1 therefore maps to SDK
        // index 2, readout position 1 to index 2, and shutter position 1 to index 1, where no
        // index is skipped.
        Assert.Equal(new[] { "Internal", "External", "External Start", "External Exposure" }, camera.TriggerModes.Cast<string>());
        camera.TriggerMode = 1;
        Assert.Equal(2, SdkIndex("TriggerMode"));
        Assert.Equal(new[] { "100 MHz", "280 MHz" }, camera.ReadoutModes.Cast<string>());
        camera.ReadoutMode = 1;
        Assert.Equal(2, SdkIndex("PixelReadoutRate"));
        Assert.Equal(new[] { "Rolling", "Global" }, camera.ShutterModes.Cast<string>());
        camera.ShutterMode = 1;
        Assert.Equal(1, SdkIndex("ElectronicShutteringMode"));

        // The readout rate cannot change while the camera acquires, and the request is dropped.
        camera.NumX = camera.NumY = 10;
        // This exposure keeps the camera acquiring through the checks below, and Dispose aborts it
        // at the end.
        camera.StartExposure(10, true);
        camera.ReadoutMode = 0;
        Assert.Equal(1, camera.ReadoutMode);
        Assert.Equal(2, SdkIndex("PixelReadoutRate"));
    }

    [Fact]
    public void DynamicRangeChoosesThePixelEncoding_And12BitValuesClipAt4095()
    {
        Connect();
        Assert.Equal(3, camera.DynamicRanges.Count);
        // Binning 8x8 over the top-left 4x4 binned frame makes the largest pixel, bottom-right, 8
        // * 228 + 16 * 228 + 640 = 6112, which exceeds the 12-bit limit of 4095.
        Expose(0.01, 8, 8, 0, 0, 4, 4);
        Assert.Equal(0, SdkIndex("PixelEncoding"));
        Assert.Equal(4095, ((int[,])camera.ImageArray).Cast<int>().Max());

        camera.DynamicRange = 2;
        Assert.Equal(1, SdkIndex("PixelEncoding"));
        Expose(0.01, 8, 8, 0, 0, 4, 4);
        // Range position 2 selects PixelEncoding index 1, under which the 6112 sum is kept whole
        // rather than clipped.
        Assert.Equal(Simulated(0.01, 8, 8, 0, 0, 3, 3), ((int[,])camera.ImageArray).Cast<int>().Max());
    }

    [Fact]
    public void ShutterModesReadNoShutterWhereTheCameraHasNone()
    {
        // This model name makes the simulator report a camera with no mechanical shutter.
        Connect("Sona 4.2B-11");
        Assert.False(camera.HasShutter);
        Assert.Equal(new[] { "No Shutter" }, camera.ShutterModes.Cast<string>());
    }

    [Fact]
    public void BaselineClampAndNoiseFilterFollowTheCameraKind()
    {
        Connect();
        camera.BaselineClamp = false;
        camera.SpuriousNoiseFilter = true;
        Assert.False(camera.BaselineClamp);
        Assert.True(camera.SpuriousNoiseFilter);
        camera.BaselineClamp = true;
        Assert.True(camera.BaselineClamp);

        // Turning the clamp off sets SDK index 0 on both kinds; turning it on sets index 1 on the
        // static kind and index 2 on the dynamic kind.
        foreach (var kind in new[] { Tuple.Create("Marana 4.2B-6", "Static"), Tuple.Create("Balor4k", "Dynamic") })
        {
            camera.Connected = false;
            Connect(kind.Item1);
            camera.BaselineClamp = false;
            Assert.False(camera.BaselineClamp);
            Assert.Equal(0, SdkIndex("BaselineClamp"));
            camera.BaselineClamp = true;
            Assert.True(camera.BaselineClamp);
            Assert.Equal(kind.Item2 == "Static" ? 1 : 2, SdkIndex("BaselineClamp"));
        }
    }

    [Fact]
    public void SavedModesComeBackForTheSameCameraNameOnly()
    {
        Connect("Camera A");
        Assert.True(camera.SpuriousNoiseFilter);
        camera.TriggerMode = 2;
        camera.ReadoutMode = 1;
        camera.DynamicRange = 2;
        camera.SpuriousNoiseFilter = false;
        // WriteProfile stores the current modes under the connected camera's name, and the next
        // connection by that name restores them.
        camera.WriteProfile();

        camera.Connected = false;
        Connect("Camera A");
        Assert.Equal(new short[] { 2, 1, 2 }, new[] { camera.TriggerMode, camera.ReadoutMode, camera.DynamicRange });
        // Trigger position 2 restored from the profile lands on SDK index 3.
        Assert.Equal(3, SdkIndex("TriggerMode"));
        Assert.False(camera.SpuriousNoiseFilter);

        camera.Connected = false;
        Connect("Camera B");
        // A camera with another name gets the defaults, with the noise filter on.
        Assert.Equal(new short[] { 0, 0, 0 }, new[] { camera.TriggerMode, camera.ReadoutMode, camera.DynamicRange });
        Assert.True(camera.SpuriousNoiseFilter);
    }

    static DialogResult Press(SetupDialogForm form, Button button)
    {
        // The click is queued for Shown so that it runs inside the modal loop; ShowDialog then
        // returns the result with which the click closes the form.
        form.Shown += (sender, e) => button.PerformClick();
        return form.ShowDialog();
    }

    [Fact]
    public void SetupDialogShowsTheCurrentModes_OkAppliesAChoiceAndCancelDoesNot()
    {
        Connect();
        camera.ReadoutMode = 1;
        using (var form = new SetupDialogForm())
        {
            form.SetCamera(camera);
            Assert.Equal(camera.TriggerModes.Cast<string>(), form.triggerModes.Items.Cast<string>());
            Assert.Equal(0, form.triggerModes.SelectedIndex);
            // The readout mode set before SetCamera shows as the dialog's selection.
            Assert.Equal("280 MHz", form.readoutModes.SelectedItem);
            Assert.Contains("Camera Serial : SIM10001", form.information.Text);
            form.triggerModes.SelectedIndex = 3;
            // Cancel must leave the driver's trigger mode at 0 even though the list selection
            // changed.
            Assert.Equal(DialogResult.Cancel, Press(form, form.cancelButton));
            Assert.Equal(0, camera.TriggerMode);
        }
        using (var form = new SetupDialogForm())
        {
            form.SetCamera(camera);
            form.triggerModes.SelectedIndex = 3;
            Assert.Equal(DialogResult.OK, Press(form, form.okButton));
            Assert.Equal(3, camera.TriggerMode);
            // Trigger position 3 applied by OK maps to SDK index 4.
            Assert.Equal(4, SdkIndex("TriggerMode"));
        }
    }

    [Fact]
    public void ErrorPathsRaiseTheirAscomExceptions()
    {
        // The connection check comes before any other check, so each Command method throws
        // NotConnectedException here; after connecting, CommandString throws
        // MethodNotImplementedException instead.
        Assert.Throws<NotConnectedException>(() => camera.CommandBlind("x", true));
        Assert.Throws<NotConnectedException>(() => camera.CommandBool("x", true));
        Assert.Throws<NotConnectedException>(() => camera.CommandString("x", true));

        Connect();
        // Before any exposure, ImageArray and LastExposureDuration have no value to return and
        // throw InvalidOperationException.
        Assert.Throws<ASCOM.InvalidOperationException>(() => camera.ImageArray);
        Assert.Throws<ASCOM.InvalidOperationException>(() => camera.LastExposureDuration);
        Assert.Throws<InvalidValueException>(() => camera.StartExposure(-1, true));
        Assert.Throws<MethodNotImplementedException>(() => camera.CommandString("x", true));
        Assert.Throws<MethodNotImplementedException>(() => camera.PulseGuide(default(GuideDirections), 10));
        Assert.Throws<ActionNotImplementedException>(() => camera.Action("x", ""));
        Assert.Throws<PropertyNotImplementedException>(() => camera.Gain);
        Assert.Throws<PropertyNotImplementedException>(() => camera.Gain = 1);
        Assert.Throws<PropertyNotImplementedException>(() => camera.CoolerPower);
        Assert.Throws<PropertyNotImplementedException>(() => camera.SensorType);
    }
}
