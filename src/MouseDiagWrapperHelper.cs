/*
 * Reads the configuration text obtained through _getConfiguration and turns it into the item ids
 * the platform supports, which MouseDiagnostic.GetItemIds returns unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.TechHub.Common.Utilities.Helpers;
using MouseDiagEvents;

namespace Torritix.TechHub.Plugins
{
    public class MouseDiagWrapperHelper : BaseDiagWrapperHelper<MouseDiagWrapper>
    {
        /// <summary>
        /// GetValidItemIds Method
        /// Get valid item ids supported on the platform
        /// </summary>
        public override List<string> GetValidItemIds()
        {
            if (_getConfiguration == null) { throw new NotImplementedException(); }
            var mouseLines = (_getConfiguration.Invoke(_wrapper, null) as string)?.Split("\n", StringSplitOptions.RemoveEmptyEntries);
            var validItemIds = new List<string>();
            if (mouseLines != null && mouseLines.Any())
            {
                foreach (var mouseLine in mouseLines)
                {
                    // Each non-empty line is split on commas with empty fields dropped, and the
                    // second remaining field is kept: "a,b,c" yields "b", while "a" or ",b" leaves
                    // one field and the line is skipped.
                    var parts = mouseLine.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 1)
                    {
                        validItemIds.Add(parts[1]);
                    }
                }
            }

            return validItemIds;
        }
    }
}
