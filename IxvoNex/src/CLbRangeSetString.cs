using System;
using System.Collections.Generic;
using System.Linq;

namespace IxvoNex
{
    /// <summary>
    /// A set of free postfixes, kept as ranges. A postfix is read as 8 hexadecimal digits
    /// (00000000 to ffffffff) and written back as 8 lower-case hexadecimal digits. The ranges are
    /// kept sorted, and overlapping or adjacent ranges are merged, so each postfix is stored once.
    /// </summary>
    public class CLbRangeSetString
    {
        public interface tEnum
        {
            bool Prc(string s, string e);
        }

        // Keyed by range start; the value is the range end, both inclusive.
        private SortedDictionary<ulong, ulong> mRanges = new SortedDictionary<ulong, ulong>();

        private static ulong toValue(string postfix)
        {
            return Convert.ToUInt64(postfix, 16);
        }

        private static string toPostfix(ulong value)
        {
            return String.Format("{0:x8}", value);
        }

        /// <summary>
        /// Adds the postfixes s..e and returns those that were not in the set before.
        /// </summary>
        public CLbRangeSetString putRange(string s, string e)
        {
            CLbRangeSetString added = new CLbRangeSetString();
            ulong b = toValue(s), en = toValue(e);
            if (b > en)
            {
                return added;
            }

            // next is the first postfix of s..e not yet known to be in the set.
            ulong next = b, newStart = b, newEnd = en;
            List<ulong> todel = new List<ulong>();
            foreach (KeyValuePair<ulong, ulong> p in mRanges)
            {
                if (p.Key > en + 1)
                {
                    break;
                }
                // Ranges that overlap s..e or touch it are merged into one.
                if (p.Value + 1 < b)
                {
                    continue;
                }
                todel.Add(p.Key);
                if (p.Key > next)
                {
                    added.mRanges.Add(next, p.Key - 1);
                }
                next = Math.Max(next, p.Value + 1);
                newStart = Math.Min(newStart, p.Key);
                newEnd = Math.Max(newEnd, p.Value);
            }
            if (next <= en)
            {
                added.mRanges.Add(next, en);
            }

            foreach (ulong k in todel)
            {
                mRanges.Remove(k);
            }
            mRanges.Add(newStart, newEnd);
            return added;
        }

        /// <summary>
        /// Returns the postfixes of s..e that are in the set. With take, they are also taken out,
        /// splitting a range where needed; without it the set stays as it was.
        /// </summary>
        public CLbRangeSetString getRange(string s, string e, bool take = true)
        {
            CLbRangeSetString res = new CLbRangeSetString();
            ulong b = toValue(s), en = toValue(e);
            foreach (KeyValuePair<ulong, ulong> p in mRanges.ToList())
            {
                if (p.Key > en)
                {
                    break;
                }
                if (p.Value < b)
                {
                    continue;
                }
                ulong rs = Math.Max(p.Key, b), re = Math.Min(p.Value, en);
                res.mRanges.Add(rs, re);
                if (take)
                {
                    mRanges.Remove(p.Key);
                    if (p.Key < rs)
                    {
                        mRanges.Add(p.Key, rs - 1);
                    }
                    if (p.Value > re)
                    {
                        mRanges.Add(re + 1, p.Value);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Takes up to count postfixes out, lowest first, and returns them.
        /// </summary>
        public CLbRangeSetString getJunk(long count)
        {
            CLbRangeSetString res = new CLbRangeSetString();
            if (count < 1)
            {
                return res;
            }
            ulong left = (ulong)count;
            foreach (KeyValuePair<ulong, ulong> p in mRanges.ToList())
            {
                if (left == 0)
                {
                    break;
                }
                ulong e = (p.Value - p.Key + 1 > left) ? p.Key + left - 1 : p.Value;
                res.mRanges.Add(p.Key, e);
                left -= e - p.Key + 1;
                mRanges.Remove(p.Key);
                if (e < p.Value)
                {
                    mRanges.Add(e + 1, p.Value);
                }
            }
            return res;
        }

        public bool enumRanges(tEnum e)
        {
            foreach (KeyValuePair<ulong, ulong> p in mRanges)
            {
                // Stops at the first callback that returns true and reports true.
                if (e.Prc(toPostfix(p.Key), toPostfix(p.Value)))
                {
                    return true;
                }
            }
            return false;
        }

        public ulong getValuesCount()
        {
            ulong cnt = 0;
            foreach (KeyValuePair<ulong, ulong> p in mRanges)
            {
                cnt += p.Value - p.Key + 1;
            }
            return cnt;
        }
    }
}
