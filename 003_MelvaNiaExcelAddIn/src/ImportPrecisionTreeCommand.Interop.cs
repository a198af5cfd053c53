/*
 * Finds the open Excel workbooks that the importer recognises as PrecisionTree models and imports
 * one of them. It writes the resulting SourceTree to a JSON file. Control runs in four steps:
 * inspect every workbook, pick one (automatically when only one matches), import it, then save.
 * Each failure or cancellation shows a message box where relevant and returns a short status
 * string, so the command always ends with a readable result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExcelDna.Integration;
using MelvaNia.ExcelAddIn.PrecisionTree;
using Excel = Microsoft.Office.Interop.Excel;

namespace MelvaNia.ExcelAddIn
{
	/// <summary>
	/// Demonstrator: discovers PrecisionTree workbooks the user left open in Excel,
	/// lets them pick one, then imports it via <see cref="PrecisionTreeImporter"/>
	/// and writes the resulting <see cref="SourceTree"/> to a JSON file in the
	/// workbook folder.
	/// </summary>
	internal sealed partial class ImportPrecisionTreeCommand
	{

		[ExcelCommand(Name = "MC_ImportPrecisionTree",
			Description = "MelvaNia: import an open PrecisionTree workbook and export as SourceTree JSON.")]
		public static string ImportPrecisionTree()
		{
			var app = (Excel.Application)ExcelDnaUtil.Application;

			// 1. Discover candidates.
			var candidates = new List<(Excel.Workbook wb, InspectionResult insp)>();
			// Excel's Workbooks collection is 1-based, so the loop runs from 1 to Count inclusive.
			for (int i = 1; i <= app.Workbooks.Count; i++)
			{
				var wb = app.Workbooks[i];
				// Any exception while inspecting a workbook drops only that workbook from the
				// candidate list.
				try
				{
					var result = PrecisionTreeImporter.Inspect(wb);
					if (result.IsPrecisionTree)
					{
						candidates.Add((wb, result));
					}
				}
				catch
				{
					// Skip workbooks that we can't open / inspect cleanly.
				}
			}

			if (candidates.Count == 0)
			{
				app.MessageBox(
					"No open workbook looks like a PrecisionTree model.\n\n" +
					"Open a PrecisionTree-enabled workbook and try again.",
					"MelvaNia — Import PrecisionTree");
				return "No PrecisionTree workbook is open.";
			}

			// 2. Pick one.
			string chosenName;
			if (candidates.Count == 1)
			{
				chosenName = candidates[0].wb.Name;
			}
			else
			{
				// Numbering starts at 1 to match the prompt, e.g. three candidates are listed as
				// 1, 2 and 3.
				var summary = string.Join("\n", candidates.Select((c, idx) =>
					$"{idx + 1}. {c.wb.Name}  (best: {c.insp.BestSource}, " +
					$"source EMV ~{c.insp.ReportedSourceEmv:F2})"));
				var input = Microsoft.VisualBasic.Interaction.InputBox(
					summary + "\n\nEnter the number of the workbook to import:",
					"MelvaNia — Import PrecisionTree", "1");
				// A blank or cancelled InputBox, non-numeric text, or a number outside 1..Count
				// all end the command without importing.
				if (!int.TryParse(input, out var pick) || pick < 1 || pick > candidates.Count)
					return "Cancelled.";
				chosenName = candidates[pick - 1].wb.Name;
			}

			// 3. Import the chosen workbook.
			var chosenWb = candidates.First(c => c.wb.Name == chosenName).wb;
			SourceTree tree;
			try
			{
				tree = PrecisionTreeImporter.Import(chosenWb);
			}
			catch (Exception ex)
			{
				app.MessageBox(
					$"Import failed for '{chosenName}':\n\n{ex.Message}",
					"MelvaNia — Import PrecisionTree");
				return $"Import failed: {ex.Message}";
			}

			// 4. Save JSON next to the source workbook (or prompt if not saved yet).
			string jsonPath;
			try
			{
				// An empty Path means the workbook has never been saved, so the user is asked
				// where to save the file.
				var folder = chosenWb.Path is { Length: > 0 } ? chosenWb.Path : null;
				if (folder == null)
				{
					var dlg = app.get_FileDialog(Microsoft.Office.Core.MsoFileDialogType.msoFileDialogSaveAs);
					dlg.Title = "Save SourceTree JSON";
					// For a workbook named Model.xlsx, the suggested file name becomes
					// Model.sourcetree.json.
					dlg.InitialFileName = Path.Combine(
						chosenWb.Path ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
						Path.ChangeExtension(chosenWb.Name, ".sourcetree.json"));
					// Show returns -1 only when the user confirms the dialog.
					if (dlg.Show() != -1)
						return "Cancelled.";
					jsonPath = dlg.SelectedItems.Item(1);
				}
				else
				{
					jsonPath = Path.Combine(folder,
						Path.GetFileNameWithoutExtension(chosenWb.Name) + ".sourcetree.json");
				}

				// Writing sits inside the same try block, so write errors are reported as save
				// failures after a successful import.
				SourceTreeJson.WriteFile(jsonPath, tree);
			}
			catch (Exception ex)
			{
				app.MessageBox(
					$"Imported '{chosenName}' OK, but couldn't save the JSON:\n\n{ex.Message}",
					"MelvaNia — Import PrecisionTree");
				return $"Imported but save failed: {ex.Message}";
			}

			app.MessageBox(
				$"Imported '{chosenName}'.\n\n" +
				$"Template: {tree.SkinId}\n" +
				$"Source name: {tree.SourceName}\n" +
				$"Alternatives: {tree.Alternatives.Count}\n" +
				$"Decisions: {tree.Decisions.Count}\n\n" +
				$"SourceTree JSON:\n{jsonPath}",
				"MelvaNia — Import PrecisionTree");

			return $"Imported {tree.Alternatives.Count} alternatives -> {jsonPath}";
		}
	}
}
