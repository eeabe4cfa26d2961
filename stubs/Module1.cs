// Stand-in for the native light-field library that the wrapper links: no camera, GPU, renderer or
// licence dongle is here. It keeps the rules that callers of the wrapper meet (state, checks, status
// callbacks, clock, memory) and computes no image. The two-letter names are the native ones, kept.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Jalrono.ApiLF;

internal static unsafe class Module1
{
  private class CState
  {
    public bool bDriver, bRegistered, bOpen, bSuspended, bCalib, bSeqBound;
    public int iLensSettings, iFrame;
    public uint hRay;
    public Dictionary<uint, CRxMetaData> xRays = new Dictionary<uint, CRxMetaData>();
    public List<CRxMetaData> xFrames = new List<CRxMetaData>();
    public HashSet<EImgID.ID> xValid = new HashSet<EImgID.ID>();
  }

  // Fields
  private static readonly Stopwatch s_xClock = Stopwatch.StartNew();
  private static readonly List<(IntPtr, IntPtr)> s_xCallbacks = new List<(IntPtr, IntPtr)>();
  private static double s_dLastExec;
  // Null while not initialised.
  private static CState s;

  // Memory, clock and status callbacks
  public static void* gw(uint uSize) { try { return NativeMemory.Alloc(uSize); } catch (OutOfMemoryException) { return null; } }
  public static void gx(void* pData) { NativeMemory.Free(pData); }
  public static void gv(uint uTime) { Thread.Sleep((int)uTime); }
  public static double gu() { return s_xClock.Elapsed.TotalMilliseconds; }
  public static long gt() { return s_xClock.ElapsedMilliseconds; }
  public static double ge() { return s_dLastExec; }
  public static void gs(IntPtr pFunc, IntPtr pvContext) { s_xCallbacks.Add((pFunc, pvContext)); }
  public static void gr(IntPtr pFunc, IntPtr pvContext) { s_xCallbacks.Remove((pFunc, pvContext)); }
  private static void Report(EStatusMessage.ID eMsg, uint uCamIdx)
  {
    IntPtr pcName = Marshal.StringToHGlobalAnsi("Camera");
    IntPtr pcText = Marshal.StringToHGlobalAnsi("Camera " + uCamIdx + " " + eMsg.ToString().ToLowerInvariant());
    foreach ((IntPtr pFunc, IntPtr pvContext) in s_xCallbacks.ToArray())
    {
      ((delegate* unmanaged<EStatusSource.ID, EStatusMessage.ID, sbyte*, sbyte*, int, void*, void>)pFunc)(
        EStatusSource.ID.Camera, eMsg, (sbyte*)pcName, (sbyte*)pcText, (int)uCamIdx, (void*)pvContext);
    }
    Marshal.FreeHGlobal(pcName);
    Marshal.FreeHGlobal(pcText);
  }

  // Start and licence
  public static bool gq(bool bFlag, string sLibPath, string sCalibPath)
  {
    s = Folder(sLibPath) && Folder(sCalibPath) ? new CState() : null;
    return s != null;
  }
  private static bool Folder(string sPath) { return string.IsNullOrEmpty(sPath) || Directory.Exists(sPath); }
  public static bool gm() { bool bWasInit = s != null; s = null; return bWasInit; }
  public static bool gl(uint uID) { return false; }
  public static bool gj() { return false; }
  public static bool gb(int iDevice, bool bUseGL) { return s != null && iDevice == 0; }

  // Camera
  private static bool Cam(uint uCamIdx) { return s != null && uCamIdx == 0 && s.bOpen; }
  private static bool Calib(uint uCamIdx) { return Cam(uCamIdx) && s.bCalib; }
  public static bool fz() { if (s == null) return false; s.bDriver = true; return true; }
  public static bool fy() { if (s == null || !s.bDriver) return false; s.bRegistered = true; return true; }
  public static bool fx(uint uCamIdx)
  {
    if (s == null || uCamIdx != 0 || !s.bRegistered) return false;
    s.bOpen = true;
    Report(EStatusMessage.ID.Opened, uCamIdx);
    return true;
  }
  public static bool fw(uint uCamIdx)
  {
    if (!Cam(uCamIdx)) return false;
    s.bOpen = false;
    Report(EStatusMessage.ID.Closed, uCamIdx);
    return true;
  }
  public static bool fu(uint uCamIdx) { return Cam(uCamIdx); }
  public static bool ft(uint uCamIdx, bool bSuspend) { if (!Cam(uCamIdx)) return false; s.bSuspended = bSuspend; return true; }
  public static bool fs(uint uCamIdx)
  {
    if (!Cam(uCamIdx) || s.bSuspended || !Ray()) return false;
    s.xValid.Clear();
    Report(EStatusMessage.ID.Captured, uCamIdx);
    return true;
  }
  public static bool fm(uint uCamIdx, bool bForce) { if (!Cam(uCamIdx) || (s.bCalib && !bForce)) return false; s.bCalib = true; return true; }
  public static bool fr(uint uCamIdx) { return Calib(uCamIdx); }
  public static bool fl(uint uCamIdx) { return Calib(uCamIdx); }
  public static bool fk(uint uCamIdx, uint uImgCnt) { return Calib(uCamIdx) && uImgCnt > 0; }
  public static bool fo(uint uCamIdx, double dFStop, double dFocus)
  {
    if (!Cam(uCamIdx) || !(dFStop > 0) || !(dFocus > 0)) return false;
    s.iLensSettings++;
    return true;
  }
  public static bool fn(uint uCamIdx) { if (!Cam(uCamIdx) || s.iLensSettings == 0) return false; s.iLensSettings--; return true; }
  public static bool fp(uint uCamIdx) { if (!Cam(uCamIdx)) return false; s.bCalib = false; s.iLensSettings = 0; return true; }

  // Rays and sequences
  private static bool Ray() { return s != null && s.hRay != 0; }
  private static bool Seq(uint uRaySeqID) { return s != null && uRaySeqID == 1 && s.xFrames.Count > 0; }
  public static bool ev(uint hRay)
  {
    if (s == null || hRay == 0) return false;
    s.xRays.TryAdd(hRay, new CRxMetaData());
    s.hRay = hRay;
    return true;
  }
  public static bool fb(uint hRay)
  {
    if (s == null || !s.xRays.Remove(hRay)) return false;
    if (s.hRay == hRay) s.hRay = 0;
    return true;
  }
  public static bool ej(uint uImgID, CRxMetaData* pMetaData)
  {
    if (s == null || !s.xRays.ContainsKey(uImgID)) return false;
    s.xRays[uImgID] = *pMetaData;
    return true;
  }
  public static bool ed()
  {
    if (!Ray()) return false;
    s.xFrames.Add(s.xRays[s.hRay]);
    s.iFrame = s.xFrames.Count - 1;
    s.bSeqBound = true;
    return true;
  }
  public static bool ee()
  {
    if (!Ray() || !s.bSeqBound) return false;
    s.xRays[s.hRay] = s.xFrames[s.iFrame];
    s.xValid.Clear();
    return true;
  }
  public static bool dy(uint uRaySeqID, uint uFrameIdx) { return Seq(uRaySeqID) && Frame((int)uFrameIdx); }
  public static bool dx(uint uRaySeqID, int iStep) { return Seq(uRaySeqID) && Frame(s.iFrame + iStep); }
  private static bool Frame(int iFrame) { if (iFrame < 0 || iFrame >= s.xFrames.Count) return false; s.iFrame = iFrame; return true; }
  public static bool ef(uint uRaySeqID) { if (!Seq(uRaySeqID)) return false; s.bSeqBound = false; return true; }
  public static bool eh(uint uRaySeqID) { if (!Seq(uRaySeqID)) return false; s.xFrames.Clear(); s.bSeqBound = false; return true; }

  // Images and processing
  private static bool Valid(EImgID.ID eID) { return s != null && s.xValid.Contains(eID); }
  private static bool Make(bool bOk, EImgID.ID eID) { if (bOk) s.xValid.Add(eID); return bOk; }
  // Ends a processing call that started at dStart on the clock.
  private static bool Done(double dStart, bool bOk) { s_dLastExec = gu() - dStart; return bOk; }
  public static bool dk(EImgID eImgID) { return Valid(eImgID.m_eID); }
  public static bool di(EImgID eImgID) { return Valid(eImgID.m_eID); }
  public static bool dv(uint uIntImgIDs) { return Valid((EImgID.ID)uIntImgIDs); }
  public static bool de() { return Done(gu(), Ray()); }
  public static bool dd() { return Done(gu(), Ray()); }
  public static bool dc() { return Done(gu(), Ray()); }
  public static bool db(double dStdDepth, int iWidth, int iHeight, double* pData, uint uElCnt, EImgID eTrgImgID)
  {
    double dStart = gu();
    bool bOk = s != null && iWidth > 0 && iHeight > 0 && uElCnt == (long)iWidth * iHeight;
    for (uint u = 0; bOk && u < uElCnt; u++)
    {
      bOk = !double.IsNaN(pData[u]);
    }
    return Done(dStart, Make(bOk, eTrgImgID.m_eID));
  }
  public static bool da(double dRelDepth) { return Done(gu(), Ray()); }
  public static bool cz(double dRelDepth, double dViewOffX, double dViewOffY) { return Done(gu(), Ray()); }
  public static bool cy(double dRelDepth) { return Done(gu(), Ray()); }
  public static bool cx(double dRelDepth, double dEyeSep, double dViewRotDeg, double dViewOffX, double dViewOffY) { return Done(gu(), Ray()); }
  public static bool cw(double dStdDepth) { return Done(gu(), Ray() && Valid(EImgID.ID.DepthMap)); }
  public static bool cv(double dStdDepth, double dViewOffX, double dViewOffY) { return Done(gu(), Ray() && Valid(EImgID.ID.DepthMap)); }
  public static bool cu(double dStdDepth) { return Done(gu(), Ray() && Valid(EImgID.ID.DepthMap)); }
  public static bool ct(double dStdDepth, double dEyeSep, double dViewRotDeg, double dViewOffX, double dViewOffY) { return Done(gu(), Ray() && Valid(EImgID.ID.DepthMap)); }
  public static bool cs(bool bUpdate) { return Done(gu(), Make(Ray(), EImgID.ID.DepthMap)); }
  public static bool cr(double dViewOffX, double dViewOffY, bool bUpdate) { return Done(gu(), Make(Ray(), EImgID.ID.DepthMap)); }
  public static bool cq(bool bUpdate) { return Done(gu(), Make(Ray(), EImgID.ID.DepthMap)); }
  public static bool cp(double dEyeSep, double dViewRotDeg, double dViewOffX, double dViewOffY, bool bUpdate) { return Done(gu(), Make(Ray(), EImgID.ID.DepthMap)); }
  public static bool co(double dRelDepthMin, double dRelDepthMax, EImgID eTrgImgID) { return Done(gu(), Make(Valid(EImgID.ID.DepthMap) && dRelDepthMin < dRelDepthMax, eTrgImgID.m_eID)); }
}
