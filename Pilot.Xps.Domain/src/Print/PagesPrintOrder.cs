using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Xps;

namespace Pilot.Xps.Domain.Print
{
	internal static class PagesPrintOrder
	{
	    /// <summary>
	    /// Empty range prints only defaultPage; "All" means every page 1..maxPage; a malformed
	    /// range yields an empty array instead of throwing.
	    /// </summary>
	    public static int[] Parse(string pageRange, int maxPage, int defaultPage)
	    {
	        if (String.IsNullOrEmpty(pageRange))
	            return new[] { defaultPage };

	        // if range == ALL, build range from 1 to maxPage, and parse it
	        if (String.Equals(pageRange, "All", StringComparison.OrdinalIgnoreCase))
	            return PagesPrintOrder.Parse("1-", maxPage);

	        int[] pagesToPrint = null;
            try { pagesToPrint = PagesPrintOrder.Parse(pageRange, maxPage); }
            catch { return new int[0]; } // ignore exception, and return an empty array
	        return pagesToPrint;
	    }

		/// <summary>
		/// Accepts comma-separated pages and ranges such as "1,3-5,8-" and drops pages outside
		/// 1..maxPage. With maxPage 6, "5-3,9" gives 5,4,3. Throws FormatException on non-numeric
		/// input.
		/// </summary>
		public static int[] Parse(string text, int maxPage)
		{
            if (text == null || string.IsNullOrEmpty(text.Trim()))
                return new int[0];

            // split it in diapasons
		    string[] pagesFragments = text.Split(',');

            List<int> pages = new List<int>();

            foreach (string fragment in pagesFragments)
		    {
		        // split fragment to chanks
                string[] items = fragment.Split('-');

                // single page record
                if (items.Length == 1)
		        {
		            int singlePage = int.Parse(items.First());
		            if (singlePage <= maxPage && singlePage > 0)
		                pages.Add(singlePage);
		            continue;
		        }

                // return array of pages from x to y
                string from = items.First();
                string to = items.Last();

                // An empty start gives 0, which IntArray raises to 1, so "-3" means 1..3; an empty
                // end means maxPage.
                int startPage = String.IsNullOrEmpty(from) ? 0 : int.Parse(from);
                int endPage = String.IsNullOrEmpty(to) ? maxPage : int.Parse(to);

                var pagesToAdd = IntArray(startPage, endPage);
                foreach (int pageToAdd in pagesToAdd)
                    if (pageToAdd <= maxPage && pageToAdd > 0)
                        pages.Add(pageToAdd);
            }

            return pages.ToArray();
        }

		/// <summary>
		/// Checks syntax only, with no upper page limit: the largest page number in the text stands
		/// for the last page, so an open range is not built up to Int32.MaxValue.
		/// </summary>
		public static bool Validate(string text)
		{
			var lastPage = Regex.Matches(text ?? string.Empty, @"\d+").Cast<Match>()
				.Select(m => int.TryParse(m.Value, out var page) ? page : 1).DefaultIfEmpty(1).Max();
			return PagesPrintOrder.Validate(text, Math.Max(lastPage, 1));
		}

		public static bool Validate(string text, int maxPage)
		{
			// validate xps range
			try
			{
			    int[] pages = PagesPrintOrder.Parse(text, maxPage);
			    // True only if at least one page survives filtering.
			    return pages != null && pages.Any();
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		///     Создание массива интов
		/// </summary>
		/// <param name="from">старт</param>
		/// <param name="to">окончание</param>
		/// <returns>массив интов</returns>
		public static int[] IntArray(int from, int to)
		{
		    // Bounds below 1 are clamped to 1; reversed bounds produce a descending run, for
		    // example (5,3) gives 5,4,3.
		    from = from > 0 ? from : 1;
		    to = to > 0 ? to : 1;

		    int count = Math.Abs(from - to) + 1;
		    if (from == to)
		        return new[] { from };
		    if (from < to)
		        return Enumerable.Range(from, count).ToArray();
		    return Enumerable.Range(to, count).Reverse().ToArray();
		}
	}
}
