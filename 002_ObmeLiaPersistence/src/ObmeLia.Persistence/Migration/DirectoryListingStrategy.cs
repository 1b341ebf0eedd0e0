/*
 * Declares a delegate that maps a parent directory path to a sequence of directory names, each
 * paired with a date.
 */
using System;
using System.Collections.Generic;

namespace ObmeLia.Persistence.Migration
{
    public delegate IEnumerable<(string dirName, DateTime date)> DateDirectoryStrategy(string parentDir);
}
