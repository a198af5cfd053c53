namespace MelvaNia.Core;

/// <summary>
/// 1.2 bölüm D çıktısı: bir çift alternatif için toplu ağırlıklandırma verimi.
/// 8.1 Adım 12.
/// </summary>
public sealed record PairwiseTradeOff(
    string OptionA,
    string OptionB,
    IReadOnlyList<TradeOffItem> Gains,
    IReadOnlyList<TradeOffItem> Losses,
    double NetCompositeEffect,
    IReadOnlyDictionary<string, double> WeightBreakPoints);
