/*
 * Fetches search pages one at a time, passing each to onPage and moving the upper bound to the
 * last row's time and id, until one of these happens: the budget is used up, a page comes back
 * null or short, or a server-driven cursor reports the camera complete. It returns the total
 * number of rows delivered.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AICameraCommon.Search
{
    public static class SearchPaginationDriver
    {
        public static async Task<int> PaginateAsync(
            DateTime fromDateTime,
            DateTime toDateTime,
            int pageMaximum,
            int remainingBudget,
            Func<DateTime, DateTime, int, int, Task<ISearchPage>> fetch,
            Action<ISearchPage> onPage,
            CancellationToken ct)
        {
            int total = 0;
            DateTime currentTo = toDateTime;
            int toRowId = 0;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                // Page size shrinks to what is left of the budget: with pageMaximum 100 and
                // remainingBudget 250, full pages ask for 100, 100 and then 50, after which max is
                // 0 and the loop stops.
                int max = Math.Min(pageMaximum, remainingBudget - total);
                if (max <= 0)
                    break;

                ISearchPage page = await fetch(fromDateTime, currentTo, toRowId, max);
                if (page == null)
                    break;

                total += page.Count;
                onPage(page);

                var completion = page as ISearchPageCompletion;
                if (completion != null && completion.ServerOwnsCursor)
                {
                    // The server advances its own cursor; keep asking until the camera is complete.
                    if (completion.IsCameraComplete)
                        break;
                    continue;
                }

                if (page.Count < max)
                    break;

                // The next page ends just below the last row: LastRowId 501 gives toRowId 500, and
                // a value of 0 or less resets it to 0. The last event time becomes the new upper
                // bound.
                toRowId = page.LastRowId <= 0 ? 0 : page.LastRowId - 1;
                currentTo = page.LastEventTime;
            }

            return total;
        }
    }
}
