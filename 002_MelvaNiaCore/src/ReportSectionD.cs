namespace MelvaNia.Core;

/// <summary>
/// 1.2 bölüm D — duyarlılık analizi raporu (özgün: tam ağırlık taraması; 8.1 Adım 14).
/// </summary>
public sealed record ReportSectionD(
    IReadOnlyList<WeightSweepResult> Sweeps,
    string Verdict);
