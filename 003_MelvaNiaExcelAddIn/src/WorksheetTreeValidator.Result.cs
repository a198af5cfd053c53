/*
 * Carries a worksheet validation outcome as an immutable pass flag plus its messages.
 */
using System.Collections.Generic;

namespace MelvaNia.ExcelAddIn;

internal static partial class WorksheetTreeValidator
{
}

internal sealed record WorksheetValidationResult(bool IsValid, IReadOnlyList<string> Messages);
