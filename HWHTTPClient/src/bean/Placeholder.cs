/*
 * A name and a value that fill one {name} segment of a REST resource path.
 */
using System;

namespace HWHTTPClient.bean
{
    public class Placeholder
    {
        public String name { get; set; }//占位符名称
        public String value { get; set; }//占位符值
    }
}
