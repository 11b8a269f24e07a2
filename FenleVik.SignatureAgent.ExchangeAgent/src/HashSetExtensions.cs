/*
 * Adds a Contains overload that checks every element with a chosen string comparison, so each
 * lookup scans the whole set instead of hashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenleVik.SignatureAgent.ExchangeAgent
{
    public static class HashSetExtensions
    {
        public static bool Contains(this HashSet<string> target, string value, StringComparison stringComparison)
        {
            return target.Any(s => string.Equals(s, value, stringComparison));
        }
    }
}
