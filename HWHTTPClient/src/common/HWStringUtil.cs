/*
 * Finds the distinct names enclosed by a start character and an end character in a text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace HWHTTPClient.common
{
    class HWStringUtil
    {
        //获取占位符的名字
        public static ISet<String> getPlaceholders(String text, Char startPattern4Placeholder, Char endPattern4Placeholder)
        {
            // The delimiters are escaped so that { and } match literally, and .*? stops at the
            // first closing delimiter. For example, "a/{x}/{y}" gives x and y, not one span.
            String splitPattern = "\\" + startPattern4Placeholder + ".*?" + "\\" + endPattern4Placeholder;
            Regex r = new Regex(splitPattern);
            MatchCollection mc = r.Matches(text);
            ISet<String> set = new HashSet<String>();
            foreach (Match m in mc)
            {
                set.Add(m.Value.Trim(startPattern4Placeholder, endPattern4Placeholder));
            }
            return set;
        }
    }
}
