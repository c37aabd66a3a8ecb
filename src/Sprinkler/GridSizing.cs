// Helpers for sizing the sprinkler placement grid. Computes the spacing
// limit and balanced cols/rows from the rule's min/max spacing.
namespace RvtToCAD.Sprinkler
{
    using System;

    /// <summary>
    /// Grid-sizing helpers for sprinkler placement.
    /// </summary>
    internal static class GridSizing
    {
        /// <summary>
        /// Absorbs float noise: a width of 30.0000001 at a 15 ft limit gives 2 columns, not 3.
        /// </summary>
        private const double Epsilon = 1e-6;

        /// <summary>
        /// Max single-axis spacing the sizer may emit: the smaller of the rule's
        /// MaxSpacingFt and the side of a square of MaxCoverageAreaSqFt, but
        /// never less than 4 ft.
        /// </summary>
        internal static double SpacingLimitFt(SprinklerLayoutRule rule) =>
            Math.Max(4.0, Math.Min(rule.MaxSpacingFt, Math.Sqrt(rule.MaxCoverageAreaSqFt)));

        /// <summary>
        /// Minimum number of sprinklers needed to cover AreaSqFt at the rule's
        /// MaxCoverageAreaSqFt. Always at least 1.
        /// </summary>
        internal static int MinimumHeadCount(double areaSqFt, SprinklerLayoutRule rule) =>
            Math.Max(1, (int)Math.Ceiling((areaSqFt - Epsilon) / rule.MaxCoverageAreaSqFt));

        /// <summary>
        /// Picks cols x rows so each axis lands within the rule's spacing limit
        /// and that "count = cols * rows" meets or exceeds headsNeeded, biasing
        /// toward a near-square layout, and capping each axis independently at
        /// SpacingLimitFt() so the maximum spacing never exceeds the limit.
        /// </summary>
        internal static (int Cols, int Rows) ComputeGridCounts(
            double width,
            double height,
            int headsNeeded,
            SprinklerLayoutRule rule)
        {
            // A zero or negative head count is the only way to get a zero-sized grid.
            if (headsNeeded <= 0)
            {
                return (0, 0);
            }

            // Example: 40 x 25 ft, limit 15, MinSpacingFt 6, 5 heads. The first pass gives 3 x 2,
            // and neither axis can be trimmed without bays over 15 ft, so the result is 3 x 2.
            var spacingLimit = SpacingLimitFt(rule);

            // First-pass counts honoring the per-axis spacing ceiling.
            var cols = Math.Max(1, (int)Math.Ceiling((width - Epsilon) / spacingLimit));
            var rows = Math.Max(1, (int)Math.Ceiling((height - Epsilon) / spacingLimit));

            // Shrink any axis whose per-bay spacing slipped below MinSpacingFt;
            // the density-driven post-loop adjustment below can re-grow it.
            while (cols > 1 && (width / cols) + Epsilon < rule.MinSpacingFt)
            {
                cols--;
            }

            // Each axis keeps at least one bay, and a single bay may still be narrower than
            // MinSpacingFt.
            while (rows > 1 && (height / rows) + Epsilon < rule.MinSpacingFt)
            {
                rows--;
            }

            // Most columns and rows that still respect MinSpacingFt.
            var maxCols = Math.Max(1, (int)Math.Floor((width + Epsilon) / rule.MinSpacingFt));
            var maxRows = Math.Max(1, (int)Math.Floor((height + Epsilon) / rule.MinSpacingFt));

            // Densify until cols*rows covers headsNeeded, growing the axis with
            // the wider bays and never past the minimum-spacing limit.
            while (cols * rows < headsNeeded)
            {
                var colsCanGrow = cols < maxCols;
                var rowsCanGrow = rows < maxRows;

                // Ties go to columns; the axis whose next bay stays wider grows, which keeps bays
                // near square.
                if (colsCanGrow && (!rowsCanGrow || width / (cols + 1) >= height / (rows + 1)))
                {
                    cols++;
                    continue;
                }

                if (rowsCanGrow)
                {
                    rows++;
                    continue;
                }

                // Both axes are at their minimum-spacing cap, so the grid can end with fewer cells
                // than headsNeeded.
                break;
            }

            // Trim a column or row while the spacing limit holds and count
            // stays >= headsNeeded.
            while (cols * rows > headsNeeded)
            {
                // An axis shrinks only if its wider bays stay within the limit and the count still
                // covers headsNeeded.
                var colsCanShrink = cols > 1 && width / (cols - 1) <= spacingLimit + Epsilon
                    && ((cols - 1) * rows) >= headsNeeded;
                var rowsCanShrink = rows > 1 && height / (rows - 1) <= spacingLimit + Epsilon
                    && (cols * (rows - 1)) >= headsNeeded;

                // Columns shrink first when cols >= rows, which pulls the grid toward square.
                if (colsCanShrink && (!rowsCanShrink || cols >= rows))
                {
                    cols--;
                    continue;
                }

                if (rowsCanShrink)
                {
                    rows--;
                    continue;
                }

                // No legal trim is left, so the grid may keep more cells than headsNeeded.
                break;
            }

            return (cols, rows);
        }
    }
}
