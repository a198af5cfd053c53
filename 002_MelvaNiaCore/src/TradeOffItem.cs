namespace MelvaNia.Core;

/// <summary>
/// Bir kriter üzerinde durum ölçütünün bir geçiş için sağladığı ya da beklenen
/// kalite kaybı anlamına gelen bir verim.
/// </summary>
/// <param name="CriterionName">Değerlendirilen kriterin adı.</param>
/// <param name="ValueA">Üst sıradaki alternatifin bu kriterdeki değeri.</param>
/// <param name="ValueB">Bir alt sıradaki alternatifin bu kriterdeki değeri.</param>
/// <param name="NormalizedDelta">
/// 1.2 maddesine göre normalleştirilmiş fayda farkı (mutlak değer); pozitifse bu
/// kriter üst sırayı avantajlar.
/// </param>
public sealed record TradeOffItem(string CriterionName, string ValueA, string ValueB, double NormalizedDelta);
