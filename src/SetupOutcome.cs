/*
 * Carries setup results: an installed client's path and version, a readiness outcome with an error
 * code and diagnostic, and an exception that keeps a code and an optional diagnostic.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxneMex {
  public sealed class InstalledClient { public string Path, Version; }

  public sealed class SetupOutcome { public bool Ready; public string ClientPath, ErrorCode, Diagnostic; }

  public sealed class SetupFailure : Exception {
    public string Code { get; private set; }
    public string Diagnostic { get; private set; }
    public SetupFailure(string code) : base(code) { this.Code=code; }
    public SetupFailure(string code,string diagnostic) : base(code) { this.Code=code; this.Diagnostic=diagnostic; }
    public static string Describe(string stage, Exception ex) {
      // The message is appended only for an InvalidOperationException whose whole message is an
      // upper-case PRESET_ code, giving "stage:Type:0xHHHHHHHH:PRESET_…"; otherwise it ends after
      // the eight-digit hex HResult.
      var suffix=ex is InvalidOperationException && Regex.IsMatch(ex.Message,"^PRESET_[A-Z_]+$")?":"+ex.Message:"";
      return stage+":"+ex.GetType().Name+":0x"+ex.HResult.ToString("X8")+suffix;
    }
  }
}
