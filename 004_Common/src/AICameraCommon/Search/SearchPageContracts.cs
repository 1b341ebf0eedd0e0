/*
 * Contracts for a search page: its row count, last row id and event time, plus camera, session and
 * cursor-ownership completion flags.
 */
using System;

namespace AICameraCommon.Search
{
	public interface ISearchPage
	{
		int Count { get; }
		int LastRowId { get; }
		DateTime LastEventTime { get; }
	}
	public interface ISearchPageCompletion
	{
		bool IsCameraComplete { get; }
		bool IsSessionComplete { get; }
		bool ServerOwnsCursor { get; }
	}
}
