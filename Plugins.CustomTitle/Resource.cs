/*
 * Holds the default text of a custom-title rule file. Its lines are joined with the platform's
 * newline, and the text also ends with one.
 */
using System;

namespace Plugins.CustomTitle
{
    public static class Resource
    {
        /// <summary>
        /// Built once, on first use of the class; every line begins with #, which the text itself
        /// names as a skipped line, so the default defines no rules, and the closing newline makes
        /// anything appended start on its own line.
        /// </summary>
        public static readonly string DefaultRules = string.Join(Environment.NewLine, new[]
        {
            "# Custom title rules: one rule a line, its columns separated by tabs. Lines starting with # are skipped.",
            "# Rules are tried in order, this file's before the common file's; the first that gives a group name wins.",
            "# This file is read again when it is edited.",
            "#",
            "# Column 1: process name (any case).",
            "# Column 2: title pattern, a regular expression on the window title. Its first non-empty captured group",
            "#           is the document group name; or, when column 8 is given, the title with each match replaced.",
            "# Column 5: document pattern (optional), a regular expression on the window title. Its first non-empty",
            "#           captured group is the document name; or, when column 7 is given, the title with each match",
            "#           replaced. Without it the document name is the group name.",
            "# Column 7: document replacement (optional), as in Regex.Replace, e.g. $1.",
            "# Column 8: title replacement (optional), as in Regex.Replace, e.g. $1.",
            "# Columns 3, 4 and 6 are not read.",
        }) + Environment.NewLine;
    }
}
