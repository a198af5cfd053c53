/*
 * Runs one analysis on the active decision tree and writes the report into Excel. The dialog
 * returns the analysis spec, the chosen chance node and where to place the report. The tree is
 * then compiled, and the compiled model's expected value and the display format set the value
 * scale. The value-of-information report is computed and then rendered. The constants hold Excel's
 * numeric border and colour values for that rendering.
 */
using System;
using ExcelDna.Integration;
using MelvaNia.Core;
using MelvaNia.Ui.Dialogs;
using MelvaNia.ExcelAddIn.Resources;
using System.Windows.Forms;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;

namespace MelvaNia.ExcelAddIn
{
    internal sealed partial class EVIICommand
    {
        /// <summary>
        /// Numeric values of Excel's border line style, weight and edge-index constants.
        /// </summary>
        private const int xlContinuous = 1;
        private const int xlThin = 2;
        private const int xlMedium = -4138;
        private const int xlEdgeTop = 8;
        private const int xlEdgeBottom = 9;
        private const int xlEdgeLeft = 7;
        private const int xlEdgeRight = 10;
        private const int xlInsideVertical = 11;
        private const int xlInsideHorizontal = 12;
        /// <summary>
        /// Colours are in BGR order, as Excel's Color property expects, so #70AD47 becomes
        /// 0x47AD70.
        /// </summary>
        private const int HeaderFontColor = 0x00FFFFFF;
        private const int GreenColor = 0x0047AD70; // BGR for #70AD47
        private const int RedColor = 0x004444FF;   // BGR for #FF4444

        // Formatting Presets (AppSettingsStore)
        private static int TitleBgColor => AppSettingsStore.ReportTitleBgr;
        private static int HeaderBgColor => AppSettingsStore.ReportHeaderBgr;

        public void Execute()
        {
            var tree = TreeInteractionManager.Instance.ActiveModel;
            if (tree == null)
            {
                WinFormsMessageBox.Show(Strings.Get("Msg.NoActiveTree"), Strings.Get("Msg.Title.Default"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            bool defaultToNew = AppSettingsStore.Current.PlaceReportsInNewWorkbook;
            var result = EVIIDialog.ShowEVIIDialog(tree, defaultToNew);
            // A null result ends the command without any message.
            if (result == null) return;

            var spec = result.Spec;
            var chanceNodeName = result.ChanceNodeName;

            try
            {
                // Compiling sits inside the try, so a compile failure is shown in the same error
                // box as a computation failure.
                var compiled = tree.Compile();
                SensitivityCommand.SetModelValueScale(compiled.ExpectedValue, tree.Settings.Display?.CalculatedValueFormat);
                var evii = new ValueOfInformation();
                var report = evii.ComputeEVII(compiled, spec, chanceNodeName);
                // A null model name falls back to "Model".
                RenderResults(report, spec, chanceNodeName, tree.Settings.ModelName ?? "Model", result.PlaceReportInNewWorkbook);
            }
            catch (Exception ex)
            {
                WinFormsMessageBox.Show(Strings.Format("Msg.EVIIFailed", ex.Message),
                    Strings.Get("Msg.Title.EVII"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
