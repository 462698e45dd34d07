using System;

namespace LanriRix.Maui;

/// <summary>Serializes throwable diagnostics without emitting a line break into log files.</summary>
public static class ExceptionDiagnostic
{
  /// <summary>
  /// HResult is formatted as eight uppercase hex digits, e.g. -2147467259 becomes 0x80004005.
  /// </summary>
  public static string Describe(Exception error) =>
    $"hresult=0x{error.HResult:X8};exception={error}"
      .Replace("\r", "\\r")
      .Replace("\n", "\\n");
}
