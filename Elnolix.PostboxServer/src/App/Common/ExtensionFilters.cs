/*
 * Holds a fixed set of file extensions, each with its leading dot, matched without regard to
 * letter case.
 */
using System;
using System.Collections.Generic;

namespace App.Common
{
    internal static class ExtensionFilters
    {
        public static readonly HashSet<string> AllowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf",
        ".htm",
        ".html",
        ".txt",
        ".zip"
    };
    }
}
