/*
 * Collects rows of string cells and renders them as a plain-text table, with each column padded to
 * its longest cell and cells split by '|'. GetFormattedOutput first measures every column across
 * all rows, then writes each row, and puts a dash rule under the first row only, so the first row
 * added acts as the header. A table with no rows renders as an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    internal sealed class AsciiTable
    {
        private readonly List<IReadOnlyList<string>> rows = new();

        public void AddRow(params string[] cells)
        {
            rows.Add(cells);
        }

        public string GetFormattedOutput()
        {
            List<int> maxColumnLengths = CalculateMaxColumnLengths();
            StringBuilder sb = new();
            bool firstRow = true;
            foreach (IReadOnlyList<string> row in rows)
            {
                PrintRow(row, maxColumnLengths, sb);
                if (firstRow)
                {
                    PrintLine(maxColumnLengths, sb);
                    firstRow = false;
                }
            }

            return sb.ToString();
        }

        private static void PrintRow(IReadOnlyList<string> row,
            IReadOnlyList<int> maxColumnLengths, StringBuilder sb)
        {
            for (int columnIdx = 0; columnIdx < maxColumnLengths.Count; columnIdx++)
            {
                string cellValue = row[columnIdx];
                // This is the padding that makes the cell fill its column width. For example,
                // width 5 and "ab" give 3, and one more trailing space is added below. Every row
                // must have a cell for each column, because row[columnIdx] is read for all of
                // them.
                int missingCharacterCount = maxColumnLengths[columnIdx] - cellValue.Length;
                if (columnIdx != 0)
                {
                    sb.Append('|');
                }

                sb.Append(' ')
                    .Append(cellValue)
                    .Append(' ', missingCharacterCount + 1);
            }

            sb.AppendLine();
        }

        private static void PrintLine(IReadOnlyCollection<int> maxColumnLengths, StringBuilder sb)
        {
            int totalCharsPerColumn = maxColumnLengths.Sum();
            // Each cell gets one leading and one trailing space, and each gap between columns gets
            // one '|', so n columns add 3n-1 characters. Widths [4,2] give 6 + 5 = 11 dashes,
            // which matches an 11-character row.
            int separatorCharsPerRow = maxColumnLengths.Count * 3 - 1;
            sb.Append('-', totalCharsPerColumn + separatorCharsPerRow)
                .AppendLine();
        }

        private List<int> CalculateMaxColumnLengths()
        {
            List<int> columnMaxLengths = new();
            foreach (IReadOnlyList<string> row in rows)
            {
                for (int columnIdx = 0; columnIdx < row.Count; columnIdx++)
                {
                    int cellLength = row[columnIdx].Length;
                    // The first row that reaches this column index creates its entry; later rows
                    // can only widen it.
                    if (columnMaxLengths.Count < columnIdx + 1)
                    {
                        columnMaxLengths.Add(cellLength);
                    }
                    else if (columnMaxLengths[columnIdx] < cellLength)
                    {
                        columnMaxLengths[columnIdx] = cellLength;
                    }
                }
            }

            return columnMaxLengths;
        }
    }
}
