/*
 * A short message and the exception behind a failed or cancelled download.
 */
using System;

namespace HWHTTPClient.bean
{
    public class FileDownError
    {
      public string message { get; set; }
      public Exception exception { get; set; }
    }
}
