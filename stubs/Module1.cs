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
  private static CState s_xState;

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
    s_xState = FolderOrEmpty(sLibPath) && FolderOrEmpty(sCalibPath) ? new CState() : null;
    return s_xState != null;
  }
  private static bool FolderOrEmpty(string sPath) { return string.IsNullOrEmpty(sPath) || Directory.Exists(sPath); }
  public static bool gm() { bool bWasInit = s_xState != null; s_xState = null; return bWasInit; }
  public static bool gl(uint uID) { return false; }
  public static bool gj() { return false; }
  public static bool gb(int iDevice, bool bUseGL) { return s_xState != null && iDevice == 0; }

  // Camera
  private static bool CamOpen(uint uCamIdx) { return s_xState != null && uCamIdx == 0 && s_xState.bOpen; }
  private static bool CamCalibrated(uint uCamIdx) { return CamOpen(uCamIdx) && s_xState.bCalib; }
  public static bool fz() { if (s_xState == null) return false; s_xState.bDriver = true; return true; }
  public static bool fy() { if (s_xState == null || !s_xState.bDriver) return false; s_xState.bRegistered = true; return true; }
  public static bool fx(uint uCamIdx)
  {
    if (s_xState == null || uCamIdx != 0 || !s_xState.bRegistered) return false;
    s_xState.bOpen = true;
    Report(EStatusMessage.ID.Opened, uCamIdx);
    return true;
  }
  public static bool fw(uint uCamIdx)
  {
    if (!CamOpen(uCamIdx)) return false;
    s_xState.bOpen = false;
    Report(EStatusMessage.ID.Closed, uCamIdx);
    return true;
  }
  public static bool fu(uint uCamIdx) { return CamOpen(uCamIdx); }
  public static bool ft(uint uCamIdx, bool bSuspend) { if (!CamOpen(uCamIdx)) return false; s_xState.bSuspended = bSuspend; return true; }
  public static bool fs(uint uCamIdx)
  {
    if (!CamOpen(uCamIdx) || s_xState.bSuspended || !RayBound()) return false;
    s_xState.xValid.Clear();
    Report(EStatusMessage.ID.Captured, uCamIdx);
    return true;
  }
  public static bool fm(uint uCamIdx, bool bForce) { if (!CamOpen(uCamIdx) || (s_xState.bCalib && !bForce)) return false; s_xState.bCalib = true; return true; }
  public static bool fr(uint uCamIdx) { return CamCalibrated(uCamIdx); }
  public static bool fl(uint uCamIdx) { return CamCalibrated(uCamIdx); }
  public static bool fk(uint uCamIdx, uint uImgCnt) { return CamCalibrated(uCamIdx) && uImgCnt > 0; }
  public static bool fo(uint uCamIdx, double dFStop, double dFocus)
  {
    if (!CamOpen(uCamIdx) || !(dFStop > 0) || !(dFocus > 0)) return false;
    s_xState.iLensSettings++;
    return true;
  }
  public static bool fn(uint uCamIdx) { if (!CamOpen(uCamIdx) || s_xState.iLensSettings == 0) return false; s_xState.iLensSettings--; return true; }
  public static bool fp(uint uCamIdx) { if (!CamOpen(uCamIdx)) return false; s_xState.bCalib = false; s_xState.iLensSettings = 0; return true; }

  // Rays and sequences
  private static bool RayBound() { return s_xState != null && s_xState.hRay != 0; }
  private static bool SeqOpen(uint uRaySeqID) { return s_xState != null && uRaySeqID == 1 && s_xState.xFrames.Count > 0; }
  public static bool ev(uint hRay)
  {
    if (s_xState == null || hRay == 0) return false;
    s_xState.xRays.TryAdd(hRay, new CRxMetaData());
    s_xState.hRay = hRay;
    return true;
  }
  public static bool fb(uint hRay)
  {
    if (s_xState == null || !s_xState.xRays.Remove(hRay)) return false;
    if (s_xState.hRay == hRay) s_xState.hRay = 0;
    return true;
  }
  public static bool ej(uint uImgID, CRxMetaData* pMetaData)
  {
    if (s_xState == null || !s_xState.xRays.ContainsKey(uImgID)) return false;
    s_xState.xRays[uImgID] = *pMetaData;
    return true;
  }
  public static bool ed()
  {
    if (!RayBound()) return false;
    s_xState.xFrames.Add(s_xState.xRays[s_xState.hRay]);
    s_xState.iFrame = s_xState.xFrames.Count - 1;
    s_xState.bSeqBound = true;
    return true;
  }
  public static bool ee()
  {
    if (!RayBound() || !s_xState.bSeqBound) return false;
    s_xState.xRays[s_xState.hRay] = s_xState.xFrames[s_xState.iFrame];
    s_xState.xValid.Clear();
    return true;
  }
  public static bool dy(uint uRaySeqID, uint uFrameIdx) { return SeqOpen(uRaySeqID) && SetFrame((int)uFrameIdx); }
  public static bool dx(uint uRaySeqID, int iStep) { return SeqOpen(uRaySeqID) && SetFrame(s_xState.iFrame + iStep); }
  private static bool SetFrame(int iFrame) { if (iFrame < 0 || iFrame >= s_xState.xFrames.Count) return false; s_xState.iFrame = iFrame; return true; }
  public static bool ef(uint uRaySeqID) { if (!SeqOpen(uRaySeqID)) return false; s_xState.bSeqBound = false; return true; }
  public static bool eh(uint uRaySeqID) { if (!SeqOpen(uRaySeqID)) return false; s_xState.xFrames.Clear(); s_xState.bSeqBound = false; return true; }

  // Images and processing
  private static bool Valid(EImgID.ID eID) { return s_xState != null && s_xState.xValid.Contains(eID); }
  private static bool MarkValid(bool bOk, EImgID.ID eID) { if (bOk) s_xState.xValid.Add(eID); return bOk; }
  // Ends a processing call that started at dStart on the clock.
  private static bool Done(double dStart, bool bOk) { s_dLastExec = gu() - dStart; return bOk; }
  public static bool dk(EImgID eImgID) { return Valid(eImgID.m_eID); }
  public static bool di(EImgID eImgID) { return Valid(eImgID.m_eID); }
  public static bool dv(uint uIntImgIDs) { return Valid((EImgID.ID)uIntImgIDs); }
  public static bool de() { return Done(gu(), RayBound()); }
  public static bool dd() { return Done(gu(), RayBound()); }
  public static bool dc() { return Done(gu(), RayBound()); }
  public static bool db(double dStdDepth, int iWidth, int iHeight, double* pData, uint uElCnt, EImgID eTrgImgID)
  {
    double dStart = gu();
    bool bOk = s_xState != null && iWidth > 0 && iHeight > 0 && uElCnt == (long)iWidth * iHeight;
    for (uint u = 0; bOk && u < uElCnt; u++)
    {
      bOk = !double.IsNaN(pData[u]);
    }
    return Done(dStart, MarkValid(bOk, eTrgImgID.m_eID));
  }
  public static bool da(double dRelDepth) { return Done(gu(), RayBound()); }
  public static bool cz(double dRelDepth, double dViewOffX, double dViewOffY) { return Done(gu(), RayBound()); }
  public static bool cy(double dRelDepth) { return Done(gu(), RayBound()); }
  public static bool cx(double dRelDepth, double dEyeSep, double dViewRotDeg, double dViewOffX, double dViewOffY) { return Done(gu(), RayBound()); }
  public static bool cw(double dStdDepth) { return Done(gu(), RayBound() && Valid(EImgID.ID.DepthMap)); }
  public static bool cv(double dStdDepth, double dViewOffX, double dViewOffY) { return Done(gu(), RayBound() && Valid(EImgID.ID.DepthMap)); }
  public static bool cu(double dStdDepth) { return Done(gu(), RayBound() && Valid(EImgID.ID.DepthMap)); }
  public static bool ct(double dStdDepth, double dEyeSep, double dViewRotDeg, double dViewOffX, double dViewOffY) { return Done(gu(), RayBound() && Valid(EImgID.ID.DepthMap)); }
  public static bool cs(bool bUpdate) { return Done(gu(), MarkValid(RayBound(), EImgID.ID.DepthMap)); }
  public static bool cr(double dViewOffX, double dViewOffY, bool bUpdate) { return Done(gu(), MarkValid(RayBound(), EImgID.ID.DepthMap)); }
  public static bool cq(bool bUpdate) { return Done(gu(), MarkValid(RayBound(), EImgID.ID.DepthMap)); }
  public static bool cp(double dEyeSep, double dViewRotDeg, double dViewOffX, double dViewOffY, bool bUpdate) { return Done(gu(), MarkValid(RayBound(), EImgID.ID.DepthMap)); }
  public static bool co(double dRelDepthMin, double dRelDepthMax, EImgID eTrgImgID) { return Done(gu(), MarkValid(Valid(EImgID.ID.DepthMap) && dRelDepthMin < dRelDepthMax, eTrgImgID.m_eID)); }
}
