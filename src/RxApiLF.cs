/*
 * Exposes a native imaging library as static .NET methods, most of which forward their arguments
 * unchanged to a member of Module1 and return its result, with bool results marshalled as one
 * byte. A few wrappers do more: they fill in default arguments, OR feature flags into one mask, or
 * copy a managed double array into a separate buffer for the depth-map call. OnNativeStatusMessage
 * takes status data as raw C strings, turns it into managed strings and raises the StatusMessage
 * event. The handlers for that event are kept in one static multicast field. A successful RxInit
 * switches the event on, and DeactivateStatusMessageEvent switches it off by disposing the
 * NativeDelegateHolder, which keeps the callback delegate reachable through a GCHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Jalrono.NET;
using Jalrono.ApiLF;

namespace Jalrono.ApiLF.NET
{
  public partial class RxApiLF
  {
    // Fields
    private static NativeDelegateHolder m_xNativeDelegate;
    /// <summary>
    /// Multicast delegate built by the StatusMessage accessors; it is null while nobody is
    /// subscribed, in which case incoming messages are converted and then dropped.
    /// </summary>
    private static StatusMessageHandler m_xStatusMessageHandler;

    // Methods
    private static unsafe void OnNativeStatusMessage(EStatusSource.ID eSource, EStatusMessage.ID eMsg, sbyte* pcSourceName, sbyte* pcMessage, int iValue, void* pvContext)
    {
      // Both pointers are read as null-terminated 8-bit strings and copied into managed strings
      // before any handler runs, so handlers never touch the native memory.
      string sMessage = new string(pcMessage);
      string sSourceName = new string(pcSourceName);
      // Reading the field once into a local means a concurrent unsubscribe that sets the field to
      // null between the check and the call cannot cause a null invocation.
      StatusMessageHandler xHandler = m_xStatusMessageHandler;
      if (xHandler != null)
      {
        // Subscribed handlers run in the order they were added, on the thread that invoked this
        // method; an exception from one skips the rest and propagates to that caller.
        xHandler(eSource, eMsg, sSourceName, sMessage, iValue);
      }
    }
    /// <summary>
    /// These timing wrappers pass arguments and results through unchanged, so units are whatever
    /// Module1 uses.
    /// </summary>
    public static void RxSleep(uint uTime) { global::Module1.gv(uTime); }
    public static double RxGetTime() { return global::Module1.gu(); }
    public static long RxGetTime64() { return global::Module1.gt(); }
    public static event StatusMessageHandler StatusMessage
    {
      // Synchronized on a static accessor locks on the RxApiLF type, so concurrent add and remove
      // calls are serialized and no subscription is lost in the read-combine-write of the field.
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { m_xStatusMessageHandler = (StatusMessageHandler)Delegate.Combine(m_xStatusMessageHandler, value); }
      // Removing a handler that was never added leaves the field unchanged; removing the last one
      // sets it back to null.
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { m_xStatusMessageHandler = (StatusMessageHandler)Delegate.Remove(m_xStatusMessageHandler, value); }
    }
    /// <summary>
    /// The current holder's NativeFunction is handed to Module1.gr together with 0, and only then
    /// is the holder disposed and cleared.
    /// </summary>
    public static unsafe void DeactivateStatusMessageEvent()
    {
      // With no holder the method does nothing, so calling it twice or before any successful
      // RxInit has no effect.
      if (m_xNativeDelegate != null)
      {
        global::Module1.gr(m_xNativeDelegate.NativeFunction, 0);
        // Disposing frees the GCHandle that kept the managed callback delegate reachable; this
        // happens only after gr has received that delegate's function.
        m_xNativeDelegate.Dispose();
        // Clearing the field is what makes a later call skip this block.
        m_xNativeDelegate = null;
      }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxInit(string sLibPath, string sCalibPath)
    {
      // The status event is activated only when initialization reports success; on failure it
      // stays off and false is returned as is.
      bool bResult = RxInit(true, sLibPath, sCalibPath);
      if (bResult)
      {
        ActivateStatusMessageEvent();
      }
      return bResult;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxInit()
    {
      // Same as the two-path overload, but with empty strings for both paths.
      bool bResult = RxInit(true, "", "");
      if (bResult)
      {
        ActivateStatusMessageEvent();
      }
      return bResult;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxFinalize() { return global::Module1.gm(); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxHasFeature(EFeature eID1, EFeature eID2, EFeature eID3) { return global::Module1.gl((uint)(eID1 | eID2 | eID3)); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxHasFeature(EFeature eID1, EFeature eID2) { return global::Module1.gl((uint)(eID1 | eID2)); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxHasFeature(EFeature eID1) { return global::Module1.gl((uint)eID1); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxHasFeature(uint uID) { return global::Module1.gl(uID); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxDongleReinitialize() { return global::Module1.gj(); }
    public static double RxGetLastExecTime() { return global::Module1.ge(); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCudaSelectDevice(int iDevice, [MarshalAs(UnmanagedType.U1)] bool bUseGL) { return global::Module1.gb(iDevice, bUseGL); }
    /// <summary>
    /// The camera wrappers below forward the camera index as given; nothing here checks its range.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamDriverInit() { return global::Module1.fz(); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamRegister() { return global::Module1.fy(); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamOpen(uint uCamIdx) { return global::Module1.fx(uCamIdx); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamClose(uint uCamIdx) { return global::Module1.fw(uCamIdx); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamStopCapture(uint uCamIdx) { return global::Module1.fu(uCamIdx); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamSuspendCapture(uint uCamIdx, [MarshalAs(UnmanagedType.U1)] bool bSuspend) { return global::Module1.ft(uCamIdx, bSuspend); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamDoCapture(uint uCamIdx) { return global::Module1.fs(uCamIdx); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamCalibUpdate(uint uCamIdx) { return global::Module1.fr(uCamIdx); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamCalibDeleteLens(uint uCamIdx) { return global::Module1.fp(uCamIdx); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamCalibNewLensSetting(uint uCamIdx, double dFStop, double dFocus) { return global::Module1.fo(uCamIdx, dFStop, dFocus); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamCalibDeleteLensSetting(uint uCamIdx) { return global::Module1.fn(uCamIdx); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamCalibCreate(uint uCamIdx, [MarshalAs(UnmanagedType.U1)] bool bForce) { return global::Module1.fm(uCamIdx, bForce); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamCalibStore(uint uCamIdx) { return global::Module1.fl(uCamIdx); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCamCalibStoreWhiteImage(uint uCamIdx, uint uImgCnt) { return global::Module1.fk(uCamIdx, uImgCnt); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxRayDelete(uint hRay) { return global::Module1.fb(hRay); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxRayBind(uint hRay) { return global::Module1.ev(hRay); }
    /// <summary>
    /// The wrapper passes the pointer behind xMetaData's native data and makes no copy; a null
    /// xMetaData throws before Module1 is called.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe static bool RxRaySetMetaData(uint uImgID, MetaData xMetaData) { return global::Module1.ej(uImgID, (CRxMetaData*)(xMetaData.GetDataIntPtr().ToPointer())); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxRaySeqClose(uint uRaySeqID) { return global::Module1.eh(uRaySeqID); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxRaySeqUnbind(uint uRaySeqID) { return global::Module1.ef(uRaySeqID); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxRaySeqRead() { return global::Module1.ee(); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxRaySeqWrite() { return global::Module1.ed(); }
    /// <summary>
    /// This takes an absolute unsigned index, while RxRaySeqMoveFrameIndex takes a signed step, so
    /// moving backwards goes through the latter.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxRaySeqSetFrameIndex(uint uRaySeqID, uint uFrameIdx) { return global::Module1.dy(uRaySeqID, uFrameIdx); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxRaySeqMoveFrameIndex(uint uRaySeqID, int iStep) { return global::Module1.dx(uRaySeqID, iStep); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxGlUpdateTex(uint uIntImgIDs) { return global::Module1.dv(uIntImgIDs); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxIsImageValid(EImgID eImgID) { return global::Module1.dk(eImgID); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxUpdateImage(EImgID eImgID) { return global::Module1.di(eImgID); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxCalibGrid() { return global::Module1.de(); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxPreProcess() { return global::Module1.dd(); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxGrid() { return global::Module1.dc(); }
    /// <summary>
    /// adData is copied into a buffer obtained from Module1.gw; that buffer, never adData itself,
    /// goes to Module1.db and afterwards to Module1.gx.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool RxDepthMap(double dStdDepth, int iWidth, int iHeight, double[] adData, uint uElCnt, EImgID eTrgImgID)
    {
      // Requests 8 bytes per double, so 1000 elements ask for 8000 bytes; above 0x1FFFFFFF
      // elements the shift would wrap past 32 bits, so uint.MaxValue is requested instead. A null
      // adData throws here.
      double* pDataPtr = (double*)global::Module1.gw(((uint)adData.Length <= 0x1fffffffu) ? ((uint)adData.Length << 3) : uint.MaxValue);
      // A null buffer ends the call with false before db runs, and gx is not called in that case.
      if (pDataPtr == null)
      {
        return false;
      }
      // The copy is bounded by adData.Length alone; uElCnt is forwarded separately and is not
      // compared with the array length.
      for (int iIdx = 0; iIdx < adData.Length; iIdx++)
      {
        pDataPtr[iIdx] = adData[iIdx];
      }
      // The result is held in a local so the buffer can be handed to gx before returning.
      bool bResult = global::Module1.db(dStdDepth, iWidth, iHeight, pDataPtr, uElCnt, eTrgImgID);
      global::Module1.gx((void*)pDataPtr);
      return bResult;
    }
    /// <summary>
    /// Identical to the overload above except that the target image is fixed to EImgID.ID.DepthMap.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool RxDepthMap(double dStdDepth, int iWidth, int iHeight, double[] adData, uint uElCnt)
    {
      double* pDataPtr = (double*)global::Module1.gw(((uint)adData.Length <= 0x1fffffffu) ? ((uint)adData.Length << 3) : uint.MaxValue);
      if (pDataPtr == null)
      {
        return false;
      }
      for (int iIdx = 0; iIdx < adData.Length; iIdx++)
      {
        pDataPtr[iIdx] = adData[iIdx];
      }
      bool bResult = global::Module1.db(dStdDepth, iWidth, iHeight, pDataPtr, uElCnt, EImgID.ID.DepthMap);
      global::Module1.gx((void*)pDataPtr);
      return bResult;
    }
    /// <summary>
    /// The plane and surface wrappers below forward every value unchanged; each Ex form adds view
    /// offsets, and the stereo forms also take eye separation and a view rotation in degrees.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxFocusOnPlane(double dRelDepth) { return global::Module1.da(dRelDepth); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxFocusOnPlaneEx(double dRelDepth, double dViewOffX, double dViewOffY) { return global::Module1.cz(dRelDepth, dViewOffX, dViewOffY); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxStereoOnPlane(double dRelDepth) { return global::Module1.cy(dRelDepth); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxStereoOnPlaneEx(double dRelDepth, double dEyeSep, double dViewRotDeg, double dViewOffX, double dViewOffY) { return global::Module1.cx(dRelDepth, dEyeSep, dViewRotDeg, dViewOffX, dViewOffY); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxFocusOnSurface(double dStdDepth) { return global::Module1.cw(dStdDepth); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxFocusOnSurfaceEx(double dStdDepth, double dViewOffX, double dViewOffY) { return global::Module1.cv(dStdDepth, dViewOffX, dViewOffY); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxStereoOnSurface(double dStdDepth) { return global::Module1.cu(dStdDepth); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxStereoOnSurfaceEx(double dStdDepth, double dEyeSep, double dViewRotDeg, double dViewOffX, double dViewOffY) { return global::Module1.ct(dStdDepth, dEyeSep, dViewRotDeg, dViewOffX, dViewOffY); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxDepth() { return global::Module1.cs(false); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxDepthEx(double dViewOffX, double dViewOffY, [MarshalAs(UnmanagedType.U1)] bool bUpdate) { return global::Module1.cr(dViewOffX, dViewOffY, bUpdate); }
    /// <summary>
    /// Shorthand for the three-argument overload with bUpdate set to false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxDepthEx(double dViewOffX, double dViewOffY) { return global::Module1.cr(dViewOffX, dViewOffY, false); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxStereoDepth() { return global::Module1.cq(false); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxStereoDepthEx(double dEyeSep, double dViewRotDeg, double dViewOffX, double dViewOffY, [MarshalAs(UnmanagedType.U1)] bool bUpdate) { return global::Module1.cp(dEyeSep, dViewRotDeg, dViewOffX, dViewOffY, bUpdate); }
    /// <summary>
    /// Shorthand for the five-argument overload with bUpdate set to false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxStereoDepthEx(double dEyeSep, double dViewRotDeg, double dViewOffX, double dViewOffY) { return global::Module1.cp(dEyeSep, dViewRotDeg, dViewOffX, dViewOffY, false); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxDepthColorCode(double dRelDepthMin, double dRelDepthMax, EImgID eTrgImgID) { return global::Module1.co(dRelDepthMin, dRelDepthMax, eTrgImgID); }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxDepthColorCode(double dRelDepthMin, double dRelDepthMax) { return global::Module1.co(dRelDepthMin, dRelDepthMax, EImgID.ID.DepthColorCode); }
    /// <summary>
    /// Uses the relative depth range 0.0 to 1.0 and the DepthColorCode target; the two-argument
    /// overload keeps that target but takes the range from the caller.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool RxDepthColorCode() { return global::Module1.co(0.0, 1.0, EImgID.ID.DepthColorCode); }
  }
}

namespace Jalrono.NET
{
  public partial class NativeDelegateHolder : IDisposable
  {
    // Constructors
    public NativeDelegateHolder(NativeStatusMessageHandler xDel) { this.m_xDelegate = xDel; this.m_hDelegate = GCHandle.Alloc(xDel); }

    // Fields
    private GCHandle m_hDelegate;

    // Methods
    private void FreeDelegateHandle() { if (this.m_hDelegate.IsAllocated) { this.m_hDelegate.Free(); } }
    /// <summary>
    /// Same release as FreeDelegateHandle; because m_hDelegate is a mutable struct field, Free
    /// clears it in place, so IsAllocated is false afterwards and a repeated release is skipped.
    /// </summary>
    private void FreeDelegateHandleOnFinalize() { if (m_hDelegate.IsAllocated) { m_hDelegate.Free(); } }
    /// <summary>
    /// Both branches free the handle if it is still allocated; the flag only chooses which helper
    /// runs, and nothing else is released.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
    {
      if (bDisposing)
      {
        this.FreeDelegateHandle();
      }
      else
      {
        this.FreeDelegateHandleOnFinalize();
      }
    }
    /// <summary>
    /// Can be called more than once, because the IsAllocated check turns later calls into no-ops.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      // The handle is already freed, so SuppressFinalize tells the runtime that no finalizer needs
      // to run for this object.
      GC.SuppressFinalize(this);
    }
    // Properties
    public NativeStatusMessageHandler Delegate { get { return m_xDelegate; } }
  }
}
