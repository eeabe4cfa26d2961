// The library's example: one pass through the jobs, printing each call's result and the status messages.
using System;
using System.Runtime.CompilerServices;
using Jalrono.ApiLF;
using Jalrono.ApiLF.NET;

// Subscribed first, so the open, capture and close steps below can print their status messages.
RxApiLF.StatusMessage += (eSource, eMsg, sSourceName, sMessage, iValue) =>
  Console.WriteLine($"  status: {eSource} {eMsg} from {sSourceName}: {sMessage} ({iValue})");
Step(RxApiLF.RxInit());
Step(RxApiLF.RxCamDriverInit());
Step(RxApiLF.RxCamRegister());
Step(RxApiLF.RxCamOpen(0));
Step(RxApiLF.RxRayBind(1));
// Capture needs a bound ray image, which is why RxRayBind(1) runs before it.
Step(RxApiLF.RxCamDoCapture(0));
Step(RxApiLF.RxPreProcess());
Step(RxApiLF.RxDepth());
Step(RxApiLF.RxDepthColorCode());
Step(RxApiLF.RxIsImageValid(EImgID.ID.DepthColorCode));
Step(RxApiLF.RxRaySeqWrite());
Step(RxApiLF.RxCamClose(0));
Step(RxApiLF.RxFinalize());

// CallerArgumentExpression fills sCall with the argument's source text, e.g. "RxApiLF.RxInit()",
// so each printed line names its call.
static void Step(bool bResult, [CallerArgumentExpression(nameof(bResult))] string sCall = "")
{
  Console.WriteLine($"{sCall}: {bResult}");
  if (!bResult) Environment.ExitCode = 1;
}
