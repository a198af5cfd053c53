/*
 * Clears the cells behind each worksheet name whose part after any "!" starts with "MC_" (ignoring
 * case), then deletes those names. Their addresses are collected first and joined into
 * comma-separated groups of up to 100. The groups are merged into one range, which has its
 * contents and formats cleared in one pass. If that fails, each address is cleared on its own.
 * Every error is swallowed, so the method never throws.
 */
using System;
using System.Collections.Generic;

namespace MelvaNia.ExcelAddIn
{
    internal sealed partial class CellWriter
    {
        public void ClearAll(dynamic worksheet)
        {
            try
            {
                List<string> allNames = new List<string>();
                List<string> mcNamespaceCells = new List<string>();
                foreach (dynamic name in (System.Collections.IEnumerable)worksheet.Names)
                {
                    try
                    {
                        string fullName = (string)name.Name;
                        // For "Sheet1!MC_Total" the suffix is "MC_Total"; a name with no "!" is
                        // tested whole.
                        string suffix = fullName.Contains("!") ? fullName.Substring(fullName.IndexOf('!') + 1) : fullName;
                        if (suffix.StartsWith("MC_", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                dynamic rng = name.RefersToRange;
                                string address = (string)rng.Address;
                                mcNamespaceCells.Add(address);
                            }
                            catch
                            {
                            }
                            // The name is still queued for deletion when its range cannot be read,
                            // so a name without a usable range is removed too.
                            allNames.Add(fullName);
                        }
                    }
                    catch
                    {
                    }
                }
                
                if (mcNamespaceCells.Count > 0)
                {
                    // Batch union cells in chunks of 100
                    try
                    {
                        dynamic app = worksheet.Application;
                        dynamic mcCombinedRange = null;
                        
                        for (int i = 0; i < mcNamespaceCells.Count; i += 100)
                        {
                            // With 250 addresses the groups hold 100, 100 and 50.
                            int count = Math.Min(100, mcNamespaceCells.Count - i);
                            List<string> chunk = mcNamespaceCells.GetRange(i, count);
                            string joinedAddresses = string.Join(",", chunk);
                            dynamic rangeChunk = worksheet.Range[joinedAddresses];
                            if (mcCombinedRange == null)
                            {
                                mcCombinedRange = rangeChunk;
                            }
                            else
                            {
                                // Each new group is merged into the running range, so one clear
                                // call covers every group.
                                mcCombinedRange = app.Union(mcCombinedRange, rangeChunk);
                            }
                        }
                        
                        if (mcCombinedRange != null)
                        {
                            mcCombinedRange.ClearContents();
                            mcCombinedRange.ClearFormats();
                        }
                    }
                    catch
                    {
                        // Fallback to individual clears if union fails
                        foreach (string range in mcNamespaceCells)
                        {
                            try
                            {
                                dynamic rng = worksheet.Range[range];
                                // If the batch path fails partway, this loop starts again from the
                                // first address, so some cells may be cleared twice.
                                rng.Value2 = "";
                                rng.ClearFormats();
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // Names are deleted only after clearing, because the addresses above were read
                // through these names.
                foreach (string name in allNames)
                {
                    try 
                    { 
                        worksheet.Names.Item(name).Delete(); 
                    } 
                    catch 
                    { 
                    }
                }
            }
            catch
            {
            }
        }
    }
}
