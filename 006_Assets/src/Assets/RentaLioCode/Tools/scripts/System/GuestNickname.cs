/*
 * Resolves a display name for players who have none of their own, allocating "Noob NNNN" names
 * with a four-digit suffix. A name counts as unassigned when it is blank, the bare word "Noob", an
 * IPv4 or IPv6 address string, or a "guest" label followed by digits. Resolve keeps the first of
 * the two names that is assigned and only allocates a new one when both are unassigned. An
 * allocated "Noob 1234" is not itself unassigned, so once stored it is kept on later calls.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// Client-side resolver for Godless "Noob 1234" player names.
    /// Primary: guests without a login. Fallback: legacy "Guest 1234" or IP strings.
    /// </summary>
    public static class GuestNickname
    {
        public const int MinInclusive = 1000;
        public const int MaxInclusive = 9999;

        /// <summary>
        /// Matches forms such as "Guest 1234", "guest_7", "GUEST-12" and "guest12".
        /// </summary>
        static readonly Regex GuestFallback = new Regex(@"^guest[-_ ]?\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex IPv4 = new Regex(
            @"^(?:(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.){3}(?:25[0-5]|2[0-4]\d|[01]?\d\d?)$",
            RegexOptions.CultureInvariant);

        public static bool LooksLikeIp(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            string s = value.Trim();
            // Strips the brackets from forms like "[::1]" so the IPv6 parse sees "::1".
            if (s.Length >= 2 && s[0] == '[' && s[s.Length - 1] == ']')
            {
                s = s.Substring(1, s.Length - 2);
            }
            // Any string containing a dot is judged only by the IPv4 pattern.
            if (s.IndexOf('.') >= 0)
            {
                return IPv4.IsMatch(s);
            }
            if (s.IndexOf(':') < 0)
            {
                return false;
            }
            IPAddress ip;
            // A colon-bearing string counts only if it parses as an IPv6 address.
            return IPAddress.TryParse(s, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;
        }

        public static bool IsUnassigned(string nickname)
        {
            if (string.IsNullOrWhiteSpace(nickname))
            {
                return true;
            }
            string n = nickname.Trim();
            if (string.Equals(n, "Noob", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (LooksLikeIp(n))
            {
                return true;
            }
            return GuestFallback.IsMatch(n);
        }

        /// <summary>Prefer <paramref name="primary"/>; use <paramref name="assigned"/> or allocate when unassigned.</summary>
        public static string Resolve(string primary, string assigned = null)
        {
            // For example, primary "Guest 12" with assigned null fails both checks, so a fresh
            // "Noob NNNN" is allocated.
            if (!IsUnassigned(primary))
            {
                return primary.Trim();
            }
            if (!IsUnassigned(assigned))
            {
                return assigned.Trim();
            }
            return Allocate();
        }

        public static string Allocate()
        {
            // The integer Random.Range excludes its upper bound, so the +1 lets 9999 be drawn.
            return Format(UnityEngine.Random.Range(MinInclusive, MaxInclusive + 1));
        }

        public static string Format(int suffix)
        {
            // Out-of-range suffixes are pinned, so 42 becomes "Noob 1000" and 12345 becomes "Noob
            // 9999".
            int value = Mathf.Clamp(suffix, MinInclusive, MaxInclusive);
            return "Noob " + value;
        }
    }
}
