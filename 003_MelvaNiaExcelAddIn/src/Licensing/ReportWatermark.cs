namespace MelvaNia.ExcelAddIn.Licensing;

/// <summary>
/// Watermark banner on tool-generated output sheets for builds where
/// <c>LicenseGate.WatermarkRequired</c> is set.
///
/// All methods are deliberately defensive: a COM exception (e.g. the
/// sheet was deleted between generation and watermark) is logged but
/// does not propagate -- the underlying report data is the
/// load-bearing artefact and the watermark is decorative.
///
/// The banner uses a red-text central header that appears on every
/// printed page (and on the title row), which keeps the data block
/// itself un-obscured. PageSetup is binder-driven to avoid pinning a
/// specific Excel interop assembly version.
/// </summary>
public static class ReportWatermark
{
    private const string BannerText =
        "⚠ MELVANIA TRIAL — NOT LICENSED FOR PRODUCTION USE"
      + "  •  Activate at licensing.example/melvania";

    /// <summary>
    /// Apply the watermark to a freshly generated output sheet.
    /// <paramref name="sheet"/> is loosely-typed (dynamic) to accept any Excel
    /// Worksheet COM RCW without interop coupling.
    /// <paramref name="totalColumnSpan"/> is the column width the data
    /// block spans; the merged banner row extends across the same width
    /// so the banner visually anchors over the data block.
    /// </summary>
    public static void Apply(dynamic? sheet, int totalColumnSpan = 12)
    {
        // Both guards return before any COM call, so licensed builds never touch the sheet.
        if (!LicenseGate.WatermarkRequired) return;
        if (sheet is null) return;

        try
        {
            // Title-row banner -- bold white on dark red, centred across the data block.
            dynamic titleRow = sheet.Rows[1];
            // The insert must come before the range is built: cell (1,1) then refers to the new
            // empty row, and the existing data moves down by one.
            titleRow.Insert();

            // A span of 12 merges A1:L1; the span must be at least 1 or the range has no valid end
            // cell.
            dynamic titleRange = sheet.Range[
                sheet.Cells[1, 1],
                sheet.Cells[1, totalColumnSpan]];
            titleRange.Merge();
            titleRange.Value2 = BannerText;
            // -4108 is the Excel constant for centred alignment on both axes; the numeric literal
            // avoids any dependency on an interop enum.
            titleRange.HorizontalAlignment = -4108;     // xlHAlignCenter
            titleRange.VerticalAlignment   = -4108;     // xlVAlignCenter
            titleRange.Font.Bold            = true;
            titleRange.Font.Size            = 11;
            titleRange.Font.Color           = 0xFFFFFF; // white
            // Excel colour values are BGR, so 0x0000C0 puts 0xC0 in the red byte; swapping to an
            // RGB reading would give dark blue.
            titleRange.Interior.Color       = 0x0000C0; // BGR for dark red fill
            // A height of 22 points leaves room for the 11-point bold text with vertical centring.
            titleRange.RowHeight            = 22;

            // Central page header -- on every printed page, in case
            // the sheet is exported / printed. PageSetup access wrapped in
            // its own try/catch because Excel COM can refuse PageSetup
            // on protected sheets while Range writes still succeed.
            try
            {
                dynamic pageSetup = sheet.PageSetup;
                // The prefix sets the font to Arial Bold, the size to 12 and the text colour to
                // C00000 as RRGGBB hex, so the header matches the dark red fill of the banner row.
                // The text must stay in step with BannerText.
                pageSetup.CenterHeader =
                    "&\"Arial,Bold\"&12&KC00000"
                  + "⚠ MELVANIA TRIAL — NOT LICENSED FOR PRODUCTION USE"
                  + "  •  Activate at licensing.example/melvania";
            }
            catch
            {
                // Sheet may refuse PageSetup edits (e.g. protected); silent skip.
            }

            // Reading sheet.Name can itself throw on a deleted sheet, so the log call stays inside
            // the outer try.
            Diagnostics.Log(
                $"ReportWatermark: applied to sheet '{sheet.Name}'.");
        }
        catch (Exception ex)
        {
            Diagnostics.Log(
                $"ReportWatermark: failed on a sheet — {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Header-only variant -- applies just the centered red CenterHeader
    /// page header, without inserting a banner row. Used for sheets whose
    /// data block starts at row 1 (where inserting a row would shift every
    /// downstream element by one).
    /// </summary>
    public static void ApplyHeaderOnly(dynamic? sheet)
    {
        if (!LicenseGate.WatermarkRequired) return;
        if (sheet is null) return;

        try
        {
            dynamic pageSetup = sheet.PageSetup;
            // Same format codes and text as the header in Apply; keep the two in step.
            pageSetup.CenterHeader =
                "&\"Arial,Bold\"&12&KC00000"
              + "⚠ MELVANIA TRIAL — NOT LICENSED FOR PRODUCTION USE"
              + "  •  Activate at licensing.example/melvania";
        }
        catch (Exception ex)
        {
            Diagnostics.Log(
                $"ReportWatermark.ApplyHeaderOnly: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Sweep every worksheet in <paramref name="workbook"/> -- apply the
    /// title banner + central header to each one.
    /// </summary>
    public static void ApplyToAllSheets(dynamic? workbook, int totalColumnSpan = 12)
    {
        if (!LicenseGate.WatermarkRequired) return;
        if (workbook is null) return;

        try
        {
            // The cast lets foreach run over the COM collection without a typed interop reference.
            // A failure while enumerating ends the sweep, and sheets already done keep their
            // watermark.
            foreach (var sheet in (System.Collections.IEnumerable)workbook.Worksheets)
            {
                try
                {
                    // Apply catches its own errors, so this handler only sees exceptions raised
                    // while passing the argument or calling the method.
                    ReportWatermark.Apply((dynamic)sheet, totalColumnSpan);
                }
                catch (Exception ex)
                {
                    // Skip individual sheets that refuse (pivot caches, charts).
                    Diagnostics.Log(
                        $"ReportWatermark.ApplyToAllSheets: skip sheet — {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log(
                $"ReportWatermark.ApplyToAllSheets: enumeration failed — {ex.Message}");
        }
    }

    /// <summary>
    /// Sweep every worksheet in <paramref name="workbook"/> and apply the
    /// header-only watermark variant to each one. Used for sheets where
    /// the title banner row would shift their data; the centered red
    /// page header runs across every printed page.
    /// </summary>
    public static void ApplyHeaderOnlyToAllSheets(dynamic? workbook)
    {
        if (!LicenseGate.WatermarkRequired) return;
        if (workbook is null) return;

        try
        {
            // This is the same enumeration pattern as ApplyToAllSheets, and a failure here
            // likewise leaves earlier sheets watermarked.
            foreach (var sheet in (System.Collections.IEnumerable)workbook.Worksheets)
            {
                try
                {
                    ReportWatermark.ApplyHeaderOnly((dynamic)sheet);
                }
                catch (Exception ex)
                {
                    // Skip individual sheets that refuse (pivot caches, charts).
                    Diagnostics.Log(
                        $"ReportWatermark.ApplyHeaderOnlyToAllSheets: skip sheet — {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log(
                $"ReportWatermark.ApplyHeaderOnlyToAllSheets: enumeration failed — {ex.Message}");
        }
    }
}
