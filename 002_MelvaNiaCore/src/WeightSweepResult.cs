namespace MelvaNia.Core;

/// <summary>
/// 1.2 bölüm D tam duyarlılık: tek bir kriterin ağırlığı aday grid üzerinde
/// 0..(1 - toplam diğer kriterler) aralığında değişirken diğer kriterler, 1.2
/// öneri matrisindeki oranlarını korur. 8.1 Adım 14.
/// </summary>
/// <param name="CriterionName">Taranan kriterin adı.</param>
/// <param name="WeightValues">Sırasıyla taranan ağırlık değerleri.</param>
/// <param name="CompositesByOption">
/// <c>CompositesByOption[i, j]</c>: <c>WeightValues[i]</c> ağırlığı için seçenek j'nin bileşik puanı.
/// </param>
/// <param name="DecisionFlipWeight">
/// 1.2 öneri sırası ilk seçeneğinin bu sweep'te başka bir seçenekle sıra değiştirdiği ilk ağırlık
/// değeri; hiç sırası değişmiyorsa <c>null</c>.
/// </param>
public sealed record WeightSweepResult(
    string CriterionName,
    IReadOnlyList<double> WeightValues,
    double[,] CompositesByOption,
    double? DecisionFlipWeight);
