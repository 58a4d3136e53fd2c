namespace IxneMex {
  /// <summary>
  /// A download pinned by its SHA-256 digest, saved under FileName and refused past MaxBytes.
  /// </summary>
  public sealed class Payload { public string Url, Sha256, FileName; public long MaxBytes; }
}
