/*
 * Drives each RxApiLF call through the state it needs and checks the bool it returns, one area per
 * test. Many asserts chain calls with && or ||, so a single assert stands for several calls that
 * must all succeed, or all fail, in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jalrono.ApiLF;
using Jalrono.ApiLF.NET;
using Xunit;
using static Jalrono.ApiLF.NET.RxApiLF;

// The stand-in's state is static: the tests stay in one class, which xunit runs one test at a time.
// Each test starts from RxInit() and ends with RxFinalize().
public class RxApiLFTests : IDisposable
{
  public RxApiLFTests() { Assert.True(RxInit()); }
  public void Dispose() { RxFinalize(); }

  private static void OpenCamera()
  {
    Assert.True(RxCamDriverInit() && RxCamRegister() && RxCamOpen(0));
  }

  [Fact]
  public void StartAndStop()
  {
    string sDir = AppContext.BaseDirectory, sMissing = Path.Combine(sDir, "missing");
    Assert.True(RxInit("", ""));
    Assert.True(RxInit(sDir, sDir));
    // An empty path is accepted, but a path to a folder that doesn't exist makes RxInit fail.
    Assert.False(RxInit("", sMissing));
    Assert.True(RxInit(sDir, ""));
    Assert.True(RxCamDriverInit() && RxCamRegister());
    int iMessages = 0;
    StatusMessageHandler xHandler = (eSource, eMsg, sSourceName, sMessage, iValue) => iMessages++;
    StatusMessage += xHandler;
    // This failed RxInit leaves nothing initialised. Every camera call below fails, and no Opened
    // message reaches the handler, so the count stays 0.
    Assert.False(RxInit(sMissing, ""));
    Assert.False(RxCamDriverInit() || RxCamRegister() || RxCamOpen(0));
    StatusMessage -= xHandler;
    Assert.Equal(0, iMessages);
    Assert.True(RxInit());
    Assert.True(RxFinalize());
    // Nothing is left to finalise, so the second call returns false.
    Assert.False(RxFinalize());
  }

  [Fact]
  public void StatusMessages()
  {
    var xGot = new List<string>();
    StatusMessageHandler xHandler = (eSource, eMsg, sSourceName, sMessage, iValue) => xGot.Add($"{eSource} {eMsg} {sSourceName}: {sMessage} {iValue}");
    StatusMessage += xHandler;
    OpenCamera();
    Assert.True(RxRayBind(1) && RxCamDoCapture(0) && RxCamClose(0));
    // Messages arrive in call order. The text carries the camera index and the lower-case event
    // name, and iValue is the camera index.
    Assert.Equal(new[] { "Camera Opened Camera: Camera 0 opened 0", "Camera Captured Camera: Camera 0 captured 0", "Camera Closed Camera: Camera 0 closed 0" }, xGot);
    StatusMessage -= xHandler;
    Assert.True(RxCamOpen(0));
    StatusMessage += xHandler;
    // Deactivating twice is expected to be harmless. The close below then adds no message, so the
    // count stays at 3.
    DeactivateStatusMessageEvent();
    DeactivateStatusMessageEvent();
    Assert.True(RxCamClose(0));
    Assert.Equal(3, xGot.Count);
    // After re-initialising, the still-subscribed handler gets the Opened message again, so the
    // count goes from 3 to 4.
    Assert.True(RxInit("", ""));
    OpenCamera();
    StatusMessage -= xHandler;
    Assert.Equal(4, xGot.Count);
  }

  [Fact]
  public void LicenceFeaturesAreRefused()
  {
    // A raw value is cast because EFeature has no named members, and every overload must refuse
    // it.
    EFeature eFeature = (EFeature)1;
    Assert.False(RxHasFeature(eFeature, eFeature, eFeature) || RxHasFeature(eFeature, eFeature) || RxHasFeature(eFeature) || RxHasFeature(1u));
    Assert.False(RxDongleReinitialize());
  }

  [Fact]
  public void Time()
  {
    double dStart = RxGetTime();
    long lStart = RxGetTime64();
    RxSleep(20);
    // After sleeping 20 ms, both clocks must have moved on by at least 20.
    Assert.True(RxGetTime() - dStart >= 20);
    Assert.True(RxGetTime64() - lStart >= 20);
    Assert.True(RxRayBind(1));
    dStart = RxGetTime();
    Assert.True(RxGrid());
    // The reported execution time of RxGrid must lie between 0 and the ms elapsed since dStart.
    Assert.InRange(RxGetLastExecTime(), 0, RxGetTime() - dStart);
  }

  [Fact]
  public void GpuDevice()
  {
    Assert.True(RxCudaSelectDevice(0, true));
    Assert.False(RxCudaSelectDevice(1, false));
  }

  [Fact]
  public void Camera()
  {
    Assert.True(RxCamDriverInit() && RxCamRegister());
    Assert.False(RxCamOpen(1));
    Assert.True(RxCamOpen(0));
    // Capture is refused until a ray image is bound, and again while capture is suspended.
    Assert.False(RxCamDoCapture(0));
    Assert.True(RxRayBind(1));
    Assert.True(RxCamSuspendCapture(0, true));
    Assert.False(RxCamDoCapture(0));
    Assert.True(RxCamSuspendCapture(0, false));
    Assert.True(RxCamDoCapture(0));
    Assert.True(RxCamStopCapture(0));
    Assert.True(RxCamClose(0));
    Assert.False(RxCamClose(0));
  }

  [Fact]
  public void CameraCalibration()
  {
    OpenCamera();
    Assert.True(RxCamCalibCreate(0, false));
    // A second create is refused unless it is forced, as the next line does.
    Assert.False(RxCamCalibCreate(0, false));
    Assert.True(RxCamCalibCreate(0, true));
    // An f-stop of 0 is rejected, since both lens values must be positive. Only one setting gets
    // added, so exactly one delete succeeds.
    Assert.False(RxCamCalibNewLensSetting(0, 0, 1));
    Assert.True(RxCamCalibNewLensSetting(0, 2.8, 1));
    Assert.True(RxCamCalibDeleteLensSetting(0));
    Assert.False(RxCamCalibDeleteLensSetting(0));
    Assert.True(RxCamCalibUpdate(0) && RxCamCalibStore(0));
    Assert.False(RxCamCalibStoreWhiteImage(0, 0));
    Assert.True(RxCamCalibStoreWhiteImage(0, 4));
    Assert.True(RxCamCalibDeleteLens(0));
    // Deleting the lens drops the calibration, so update now fails.
    Assert.False(RxCamCalibUpdate(0));
  }

  [Fact]
  public void RayImages()
  {
    Assert.False(RxRayBind(0));
    Assert.True(RxRayBind(1));
    var xMetaData = new MetaData();
    Assert.True(RxRaySetMetaData(1, xMetaData));
    Assert.False(RxRaySetMetaData(2, xMetaData));
    Assert.True(RxRayDelete(1));
    Assert.False(RxRayDelete(1));
    // The bound ray was deleted, so processing has nothing to work on.
    Assert.False(RxPreProcess());
  }

  [Fact]
  public void RaySequences()
  {
    Assert.False(RxRaySeqWrite());
    Assert.True(RxRayBind(1));
    // Two writes store frames 0 and 1. The index moves traced below are 0, then 0+1=1, then 1+1=2
    // and 1-2=-1, and both of the last two are out of range.
    Assert.True(RxRaySeqWrite() && RxRaySeqWrite());
    Assert.True(RxRaySeqSetFrameIndex(1, 0));
    Assert.False(RxRaySeqSetFrameIndex(1, 2));
    Assert.True(RxRaySeqMoveFrameIndex(1, 1));
    Assert.False(RxRaySeqMoveFrameIndex(1, 1));
    Assert.False(RxRaySeqMoveFrameIndex(1, -2));
    Assert.True(RxRaySeqRead());
    // Unbinding the sequence stops reads, and only sequence 1 exists to close.
    Assert.True(RxRaySeqUnbind(1));
    Assert.False(RxRaySeqRead());
    Assert.False(RxRaySeqClose(2));
    Assert.True(RxRaySeqClose(1));
  }

  [Fact]
  public void ProcessingNeedsABoundRay()
  {
    Assert.False(RxCalibGrid() || RxPreProcess() || RxGrid());
    Assert.True(RxRayBind(1));
    Assert.True(RxCalibGrid() && RxPreProcess() && RxGrid());
  }

  [Fact]
  public void DepthMapFromData()
  {
    double[] adData = { 1, 2, 3, 4, 5, double.NaN };
    // NaN in the data is refused, and so is a count of 5, which doesn't match width 2 × height 3 =
    // 6.
    Assert.False(RxDepthMap(1, 2, 3, adData, 6));
    adData[5] = 6;
    Assert.False(RxDepthMap(1, 2, 3, adData, 5));
    Assert.False(RxIsImageValid(EImgID.ID.DepthMap));
    Assert.True(RxDepthMap(1, 2, 3, adData, 6));
    // Without a target the result goes to DepthMap, so the colour-code image is still invalid on
    // the next line.
    Assert.True(RxIsImageValid(EImgID.ID.DepthMap) && RxUpdateImage(EImgID.ID.DepthMap) && RxGlUpdateTex((uint)EImgID.ID.DepthMap));
    Assert.False(RxGlUpdateTex((uint)EImgID.ID.DepthColorCode));
    // Swapping width and height still gives 6 elements, and this time the target is
    // DepthColorCode.
    Assert.True(RxDepthMap(1, 3, 2, adData, 6, EImgID.ID.DepthColorCode));
    Assert.True(RxIsImageValid(EImgID.ID.DepthColorCode) && RxUpdateImage(EImgID.ID.DepthColorCode) && RxGlUpdateTex((uint)EImgID.ID.DepthColorCode));
  }

  [Fact]
  public void RefocusAndStereoViews()
  {
    Func<bool>[] axOnPlane = { () => RxFocusOnPlane(0.5), () => RxFocusOnPlaneEx(0.5, 1, 1), () => RxStereoOnPlane(0.5), () => RxStereoOnPlaneEx(0.5, 2, 3, 1, 1) };
    Func<bool>[] axOnSurface = { () => RxFocusOnSurface(1), () => RxFocusOnSurfaceEx(1, 1, 1), () => RxStereoOnSurface(1), () => RxStereoOnSurfaceEx(1, 2, 3, 1, 1) };
    // ConvertAll runs every call, so no short-circuit skips one. Plane calls need only a bound
    // ray, while surface calls also need the depth map that RxDepth makes valid.
    Assert.DoesNotContain(true, Array.ConvertAll(axOnPlane, xCall => xCall()));
    Assert.True(RxRayBind(1));
    Assert.DoesNotContain(false, Array.ConvertAll(axOnPlane, xCall => xCall()));
    Assert.DoesNotContain(true, Array.ConvertAll(axOnSurface, xCall => xCall()));
    Assert.True(RxDepth());
    Assert.DoesNotContain(false, Array.ConvertAll(axOnSurface, xCall => xCall()));
  }

  [Fact]
  public void DepthMakesTheDepthMapValid()
  {
    Func<bool>[] axDepth = { () => RxDepth(), () => RxDepthEx(1, 1, true), () => RxDepthEx(1, 1), () => RxStereoDepth(), () => RxStereoDepthEx(2, 3, 1, 1, true), () => RxStereoDepthEx(2, 3, 1, 1) };
    foreach (Func<bool> xDepth in axDepth)
    {
      // Re-initialising on each pass resets image validity, so each depth variant starts from an
      // invalid map.
      Assert.True(RxInit() && RxRayBind(1));
      Assert.False(RxIsImageValid(EImgID.ID.DepthMap));
      Assert.True(xDepth());
      Assert.True(RxIsImageValid(EImgID.ID.DepthMap));
    }
  }

  [Fact]
  public void DepthColorCode()
  {
    Func<bool>[] axColorCode = { () => RxDepthColorCode(), () => RxDepthColorCode(0.2, 0.8), () => RxDepthColorCode(0.2, 0.8, EImgID.ID.DepthColorCode) };
    foreach (Func<bool> xColorCode in axColorCode)
    {
      Assert.True(RxInit() && RxRayBind(1));
      // Colour coding fails until RxDepth has made the depth map valid.
      Assert.False(xColorCode());
      Assert.True(RxDepth());
      Assert.False(RxIsImageValid(EImgID.ID.DepthColorCode));
      Assert.True(xColorCode());
      Assert.True(RxIsImageValid(EImgID.ID.DepthColorCode));
    }
    // The depth map is valid after the loop, so these calls fail only because the minimum is not
    // below the maximum: first equal, then reversed.
    Assert.False(RxDepthColorCode(0.5, 0.5) || RxDepthColorCode(0.8, 0.2, EImgID.ID.DepthColorCode));
  }
}
