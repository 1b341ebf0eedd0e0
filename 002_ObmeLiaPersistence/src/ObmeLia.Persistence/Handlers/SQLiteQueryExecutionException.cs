/*
 * Wraps a SQLite failure in an exception whose message includes the failed query text.
 */
using System;
using System.Data.SQLite;

namespace ObmeLia.Persistence.Handlers
{
    internal sealed class SQLiteQueryExecutionException : Exception
    {
        /// <summary>
        /// The original SQLiteException stays reachable as InnerException.
        /// </summary>
        public SQLiteQueryExecutionException(string query, SQLiteException innerException) : 
            base($"SQLite query execution failed: {query}", innerException)
        {            
        }
    }
}
