/*
 * Declares the image IDs, status enums, handler delegates and metadata block that the wrapper
 * passes to the native library. It also holds the part of RxApiLF that installs a native status
 * callback. EImgID converts implicitly from its ID enum, so callers can pass EImgID.ID values
 * where an EImgID is expected. The callback's holder is kept in a static field, which keeps the
 * delegate reachable for as long as native code may call its function pointer.
 */
using System;
using System.Runtime.InteropServices;
using Jalrono.NET;
using Jalrono.ApiLF;

namespace Jalrono.ApiLF
{
  public struct EImgID
  {
    public enum ID { DepthMap, DepthColorCode }

    // Fields
    internal ID m_eID;

    // Methods
    public static implicit operator EImgID(ID eID) { EImgID xImgID; xImgID.m_eID = eID; return xImgID; }
  }
  public static class EStatusSource { public enum ID { Camera } }
  public static class EStatusMessage { public enum ID { Opened, Closed, Captured } }
  public struct CRxMetaData { }
}

namespace Jalrono.ApiLF.NET
{
  /// <summary>
  /// EFeature has no named members, so callers cast raw values to it.
  /// </summary>
  [Flags]
  public enum EFeature : uint { }
  public delegate void StatusMessageHandler(EStatusSource.ID eSource, EStatusMessage.ID eMsg, string sSourceName, string sMessage, int iValue);

  /// <summary>
  /// CRxMetaData has no fields, so sizeof gives 1 and one zeroed native byte is allocated. The
  /// finaliser frees it, so the pointer from GetDataIntPtr is only good while this object is alive.
  /// </summary>
  public unsafe class MetaData
  {
    // Constructors
    public MetaData() { this.m_pData = (IntPtr)NativeMemory.AllocZeroed((nuint)sizeof(CRxMetaData)); }
    ~MetaData() { NativeMemory.Free((void*)this.m_pData); }

    // Fields
    private IntPtr m_pData;

    // Methods
    public IntPtr GetDataIntPtr() { return m_pData; }
  }

  public partial class RxApiLF
  {
    public static unsafe void ActivateStatusMessageEvent()
    {
      // A second call, while the event is active, does nothing.
      if (m_xNativeDelegate == null)
      {
        m_xNativeDelegate = new NativeDelegateHolder(new NativeStatusMessageHandler(OnNativeStatusMessage));
        // Registers the callback with a context of zero.
        global::Module1.gs(m_xNativeDelegate.NativeFunction, 0);
      }
    }
    /// <summary>
    /// U1 marshals the bool return as a single byte.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private static bool RxInit(bool bFlag, string sLibPath, string sCalibPath) { return global::Module1.gq(bFlag, sLibPath, sCalibPath); }
  }
}

namespace Jalrono.NET
{
  public unsafe delegate void NativeStatusMessageHandler(EStatusSource.ID eSource, EStatusMessage.ID eMsg, sbyte* pcSourceName, sbyte* pcMessage, int iValue, void* pvContext);

  public partial class NativeDelegateHolder
  {
    ~NativeDelegateHolder() { Dispose(false); }

    // Fields
    private NativeStatusMessageHandler m_xDelegate;

    // Properties
    public IntPtr NativeFunction { get { return Marshal.GetFunctionPointerForDelegate(m_xDelegate); } }
  }
}
