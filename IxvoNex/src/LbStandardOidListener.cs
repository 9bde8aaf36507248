/*
 * Serves an HTTP endpoint that hands out and takes back postfixes of the prefixes held in a
 * storage folder. The constructor opens a pool over that folder and registers the URL with an
 * HttpListener. RunIt then answers requests one at a time on the calling thread, so this loop
 * never runs two requests against the pool at once. Answer parses comma-separated query arguments,
 * picks get or put from the end of the path, checks the prefix and numbers, calls the pool, and
 * writes back one XML element with a status, a description and any ranges taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security;
using System.Text;

namespace IxvoNex
{
    /// <summary>
    /// The OID server: serves the local prefixes of its storage folder over HTTP to the get and
    /// put requests that tReserved.GetRequest and tReserved.PutBackRequest send.
    /// </summary>
    public class LbStandardOidListener
    {
        /// <summary>
        /// Pool over the storage folder; its prefixes are the ones requests may name.
        /// </summary>
        private CLbStandardOidPool mPool;
        private HttpListener mListener;
        private string mUrl;

        public LbStandardOidListener(string url, string location)
        {
            mPool = new CLbStandardOidPool(location);
            // HttpListener wants the prefix to end with a slash.
            mUrl = url.EndsWith("/") ? url : url + "/";
            mListener = new HttpListener();
            mListener.Prefixes.Add(mUrl);
        }

        public void RunIt()
        {
            mListener.Start();
            Console.WriteLine("Listening on " + mUrl);
            // Runs until GetContext throws or the process ends; GetContext blocks until the next
            // request arrives.
            while (true)
            {
                HttpListenerContext context = mListener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    // A request that fails, for example because the client went away, does not
                    // stop the server.
                    Console.WriteLine(e.Message);
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // Query parameters are separated by commas, e.g. "get?prefix=ABCD1234,count=5".
            Dictionary<string, string> args = new Dictionary<string, string>();
            // A pair without '=' or with an empty name is skipped, and a repeated name keeps its
            // last value. Splitting comes before unescaping, so an escaped comma (%2C) stays
            // inside its value.
            foreach (string pair in context.Request.Url.Query.TrimStart('?').Split(','))
            {
                int i = pair.IndexOf('=');
                if (i > 0)
                {
                    args[pair.Substring(0, i)] = Uri.UnescapeDataString(pair.Substring(i + 1));
                }
            }
            string prefix, s, e, count;
            // An absent argument leaves its variable null.
            args.TryGetValue("prefix", out prefix);
            args.TryGetValue("start", out s);
            args.TryGetValue("end", out e);
            args.TryGetValue("count", out count);

            string request = context.Request.Url.AbsolutePath;
            // Only the end of the path counts, so any base path before /get or /put works, e.g.
            // "/my_own_oids/get".
            bool get = request.EndsWith("/get");
            CLbRangeSetString ranges = new CLbRangeSetString();
            string desc = "";
            long cnt;
            uint postfix;
            if (get == false && request.EndsWith("/put") == false)
            {
                desc = "unknown request, use get or put";
            }
            else if (mPool.checkPrefix(prefix) == false)
            {
                desc = "unknown prefix '" + prefix + "'";
            }
            else if (get)
            {
                // The free count is checked before anything is taken, so a request for more than
                // is free is refused whole: with 240 free, count=241 gives "only 240 postfixes
                // free" and takes nothing.
                ulong free = mPool.mReservedRanges[prefix].mRanges.getValuesCount();
                if (Int64.TryParse(count, out cnt) == false || cnt < 1)
                {
                    desc = "count must be a number of at least 1";
                }
                else if (free < (ulong)cnt)
                {
                    desc = "only " + free + " postfixes free";
                }
                else
                {
                    // The pool takes the postfixes out, and the ranges it returns become the reply
                    // body.
                    ranges = mPool.getJunk(prefix, cnt);
                }
            }
            else if (UInt32.TryParse(s, NumberStyles.HexNumber, null, out postfix) == false || UInt32.TryParse(e, NumberStyles.HexNumber, null, out postfix) == false)
            {
                desc = "start and end must be postfixes of 8 hexadecimal digits";
            }
            else
            {
                // A put answers with no ranges, because the set of newly added postfixes that the
                // pool returns is dropped.
                mPool.putRange(prefix, s, e);
            }

            string status = String.IsNullOrEmpty(desc) ? "ok" : "error";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
            // prefix and desc are escaped because both can carry text taken from the query.
            sb.AppendLine("<standardoid prefix=\"" + SecurityElement.Escape(prefix) + "\" status=\"" + status + "\" desc=\"" + SecurityElement.Escape(desc) + "\">");
            // ranges stays empty unless a get succeeded, so an error reply holds only the bare
            // element.
            ranges.enumRanges(new CLbStandardOidPool.tReserved.RangesToXml(sb));
            sb.AppendLine("</standardoid>");

            byte[] buf = Encoding.UTF8.GetBytes(sb.ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = buf.Length;
            context.Response.OutputStream.Write(buf, 0, buf.Length);
            // Closing sends the response; the log line comes after it, so a failed write is
            // reported by RunIt's catch instead.
            context.Response.Close();
            Console.WriteLine(context.Request.RawUrl + " " + status + " " + desc);
        }
    }
}
