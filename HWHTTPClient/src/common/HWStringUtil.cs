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
            // This is a lazy match between escaped delimiters, so "a/{id}/{x}" yields {"id","x"}.
            // Repeated names collapse into one set entry.
            String splitPattern = "\\" + startPattern4Placeholder + ".*?" + "\\" + endPattern4Placeholder;
            Regex r = new Regex(splitPattern);
            MatchCollection mc = r.Matches(text);
            int groupCount = mc.Count;
            ISet<String> set = new HashSet<String>();
            String tempStr = null;
            foreach (Match m in mc)
            {
                tempStr = m.Value.Trim(startPattern4Placeholder, endPattern4Placeholder);
                set.Add(tempStr);
            }
            return set;
        }
    }
}
