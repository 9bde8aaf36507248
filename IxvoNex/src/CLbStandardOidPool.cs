/*
 * Keeps a pool of reserved postfix ranges per eight-character prefix and stores each prefix's set
 * as an XML "<prefix>.range" file in one storage directory. The constructor scans that directory
 * and restores every file it finds. Local range changes go through the pool's putRange, getRange
 * and getJunk methods, which write the file after each change. allocatePostfix and
 * releasePostfixes exchange ranges with a remote service through tReserved, which sends HTTP GET
 * requests and parses XML replies. Each tReserved keeps its file stream open from creation until
 * it is disposed, and SaveToXml rewrites that stream in place.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Threading;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxvoNex
{
    /// <summary>
    /// Maps prefixes to tReserved entries; every public method that touches one checks the prefix
    /// first with checkPrefix.
    /// </summary>
    public class CLbStandardOidPool
    {
        /// <summary>
        /// Callback used by EnumPfx; returning true from Prc stops the enumeration.
        /// </summary>
        public interface tEnumPfx
        {
            bool Prc(string url, string pfx);
        }

        /// <summary>
        /// One prefix's free ranges, its service URL and the open file that persists them.
        /// </summary>
        public class tReserved : IDisposable
        {
            /// <summary>
            /// Opened in the constructor and held until Dispose, so SaveToXml and LoadFromXml work
            /// on the same handle.
            /// </summary>
            public FileStream mStream;
            public string mFilename;
            public string mUrl;
            public string mPrefix;
            /// <summary>
            /// Postfixes are added by putRange and removed by getRange, whether they come from the
            /// file, the service or the pool's callers.
            /// </summary>
            public CLbRangeSetString mRanges;
            /// <summary>
            /// Empty after a successful load or request; otherwise holds the exception text or the
            /// service's desc attribute that the callers print or throw.
            /// </summary>
            public string mLastMessage;

            /// <summary>
            /// Used by Restore: prefix and URL start empty and are filled from the file by
            /// LoadFromXml.
            /// </summary>
            public tReserved(string location, string prefix)
            {
                mFilename = location + "\\" + prefix + ".range";
                mStream = File.Open(mFilename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                mUrl = "";
                mPrefix = "";
                mRanges = new CLbRangeSetString();
                mLastMessage = "";
            }

            /// <summary>
            /// Used by createPrefix for a new prefix; a null or empty u leaves mUrl empty, which
            /// marks the prefix as local-only in ToString and makes the remote requests return
            /// false.
            /// </summary>
            public tReserved(string location, string prefix, string u)
            {
                mFilename = location + "\\" + prefix + ".range";
                mStream = File.Open(mFilename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                mUrl = "";
                if (String.IsNullOrEmpty(u) == false)
                {
                    mUrl = u;
                }
                mPrefix = prefix;
                mRanges = new CLbRangeSetString();
                mLastMessage = "";
            }

            /// <summary>
            /// Copies each visited range into todel, keyed by start, so PutBackRequest can remove
            /// ranges while looping over a separate collection.
            /// </summary>
            private class tBEPrc : CLbRangeSetString.tEnum
            {
                public SortedDictionary<string, string> todel;
                public bool Prc(string s, string e)
                {
                    todel.Add(s, e);
                    return false;
                }
            }

            public void Dispose()
            {
                mStream.Dispose();
            }

            /// <summary>
            /// Fetches and parses the XML reply at url and returns its top-level "standardoid"
            /// element; on a load error or a missing element it returns null with the reason in
            /// mLastMessage.
            /// </summary>
            private XmlNode sendXmlRequest(string url)
            {
                XmlNode node = null;
                XmlDocument doc = new XmlDocument();
                try
                {
                    mLastMessage = "";
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // A reply that carries a DTD fails to load and ends up in the catch below.
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    using (XmlReader reader = XmlReader.Create(url, settings))
                    {
                        doc.Load(reader);
                    }
                }
                catch (Exception e)
                {
                    mLastMessage = e.Message;
                    doc = null;
                }
                if (doc != null)
                {
                    // Only top-level nodes are searched, so a "standardoid" element nested deeper
                    // is not found.
                    foreach (XmlNode n in doc.ChildNodes)
                    {
                        if (n.Name == "standardoid")
                        {
                            node = n;
                            break;
                        }
                    }

                    if (node == null)
                    {
                        mLastMessage = "Element 'standardoid' missing";
                    }
                }

                return node;
            }

            /// <summary>
            /// Asks the service for cnt postfixes and adds the returned ranges to mRanges; returns
            /// false only when no URL is set, and throws with mLastMessage on every other failure.
            /// </summary>
            public bool GetRequest(long cnt)
            {
                if (String.IsNullOrEmpty(mUrl))
                {
                    return false;
                }

                bool res = false;
                string requestUrl;
                // Parameters are joined with commas; for prefix ABCD1234 and cnt 10 the suffix is
                // "get?prefix=ABCD1234,count=10", preceded by '/' only when the base URL does not
                // already end in one.
                if (mUrl[mUrl.Length - 1] == '/')
                {
                    requestUrl = mUrl + "get?prefix=" + mPrefix + ",count=" + String.Format("{0}", cnt);
                }
                else
                {
                    requestUrl = mUrl + "/get?prefix=" + mPrefix + ",count=" + String.Format("{0}", cnt);
                }
                XmlNode node = sendXmlRequest(requestUrl);
                if (node != null)
                {
                    string p = null, s = null, e = null;
                    string status = null, desc = null;
                    // Reads prefix, status and desc from the reply's root attributes; any other
                    // attributes are ignored.
                    foreach (XmlNode attr in node.Attributes)
                    {
                        if (attr.Name == "prefix")
                        {
                            p = attr.Value;
                        }
                        if (attr.Name == "status")
                        {
                            status = attr.Value;
                        }
                        if (attr.Name == "desc")
                        {
                            desc = attr.Value;
                        }
                    }
                    // s and e are reset for every child, so children that are not "postfix", or
                    // lack start or end, add nothing.
                    foreach (XmlNode n in node.ChildNodes)
                    {
                        s = null;
                        e = null;
                        if (n.Name == "postfix")
                        {
                            foreach (XmlNode range in n.Attributes)
                            {
                                if (range.Name == "start")
                                {
                                    s = range.Value;
                                }
                                if (range.Name == "end")
                                {
                                    e = range.Value;
                                }
                            }
                        }
                        // A range is kept only when the reply's prefix matches this entry's prefix
                        // exactly; this happens before status is checked, so ranges from a reply
                        // whose status is not "ok" are still added.
                        if ((string.IsNullOrEmpty(p) == false) && (String.IsNullOrEmpty(e) == false) && (String.IsNullOrEmpty(s) == false) && (p == mPrefix))
                        {
                            mRanges.putRange(s, e);
                        }
                    }

                    mLastMessage = "";
                    
                    // Only the exact status "ok" counts as success; otherwise desc, possibly null,
                    // becomes the exception message.
                    if (String.IsNullOrEmpty(status) == false && status == "ok")
                    {
                        res = true;
                    }
                    else
                    {
                        mLastMessage = desc;
                    }
                }

                if (res == false)
                {
                    throw new Exception(mLastMessage);
                }
                return res;
            }

            /// <summary>
            /// Returns every free range to the service, one "put" request per range in key order,
            /// removing each from mRanges once the service answers "ok"; stops at the first failure
            /// and throws with mLastMessage.
            /// </summary>
            public bool PutBackRequest()
            {
                if (String.IsNullOrEmpty(mUrl))
                {
                    return false;
                }

                bool res = true;

                tBEPrc be = new tBEPrc();
                be.todel = new SortedDictionary<string, string>();

                // Snapshot of the ranges taken before any request, so ranges added during the loop
                // are not sent.
                mRanges.enumRanges(be);
                foreach (KeyValuePair<string, string> p in be.todel)
                {
                    string requestUrl;
                    if (mUrl[mUrl.Length-1] == '/')
                    {
                        requestUrl = mUrl + "put?prefix=" + mPrefix + ",start=" + p.Key + ",end=" + p.Value;
                    }
                    else
                    {
                        requestUrl = mUrl + "/put?prefix=" + mPrefix + ",start=" + p.Key + ",end=" + p.Value;
                    }
                    XmlNode node = sendXmlRequest(requestUrl);
                    if (node != null)
                    {
                        string status = null;
                        string desc = "";
                        foreach (XmlNode attr in node.Attributes)
                        {
                            if (attr.Name == "status")
                            {
                                status = attr.Value;
                            }
                            if (attr.Name == "desc")
                            {
                                desc = attr.Value;
                            }
                        }
                        if (String.IsNullOrEmpty(status) == false && status == "ok")
                        {
                            // Removes the acknowledged range from the free set, so after a failure
                            // mRanges holds only the ranges not yet returned.
                            mRanges.getRange(p.Key, p.Value);
                        }
                        else
                        {
                            res = false;
                            mLastMessage = desc;
                            break;
                        }
                    }
                    else
                    {
                        // Here sendXmlRequest has already stored the reason in mLastMessage.
                        res = false;
                        break;
                    }
                }

                if (res == false)
                {
                    throw new Exception(mLastMessage);
                }
                return res;
            }

            #region saveToXml
            /// <summary>
            /// Writes one "postfix" element per range in the order enumRanges visits them.
            /// </summary>
            internal class RangesToXml : CLbRangeSetString.tEnum
            {
                private StringBuilder mSb;
                public RangesToXml(StringBuilder sb)
                {
                    mSb = sb;
                }

                public bool Prc(string b, string e)
                {
                    mSb.AppendLine("<postfix start=\"" + b + "\" end=\"" + e + "\"></postfix>");
                    return false;
                }
            }

            /// <summary>
            /// Rewrites the whole file from the current prefix, URL and ranges.
            /// </summary>
            public void SaveToXml()
            {
                // Writing starts at the beginning of the existing file, not at the end.
                mStream.Position = 0;
                
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
                // Only the URL is escaped; the prefix and range bounds are written as they are.
                sb.AppendLine("<standardoid prefix=\"" + mPrefix + "\" url=\"" + System.Security.SecurityElement.Escape(mUrl) + "\">");
                mRanges.enumRanges(new RangesToXml(sb));
                sb.AppendLine("</standardoid>");

                byte[] buf = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                mStream.Write(buf, 0, buf.Length);
                mStream.Flush();
                // Cuts off whatever remained of older, longer content; a 500-byte file rewritten
                // with 300 bytes ends at 300.
                mStream.SetLength(mStream.Position);
            }

            /// <summary>
            /// Reads the file into mPrefix, mUrl and mRanges and returns true when no error message
            /// was set.
            /// </summary>
            public bool LoadFromXml()
            {
                mLastMessage = "";
                XmlDocument doc = new XmlDocument();
                try
                {
                    // Reads from the stream's current position, which is the start right after the
                    // constructor opens the file; an empty, just-created file fails here.
                    doc.Load(mStream);
                }
                catch (Exception e)
                {
                    mLastMessage = e.Message;
                    doc = null;
                }
                if (doc != null)
                {
                    XmlNode node = null;
                    foreach (XmlNode n in doc.ChildNodes)
                    {
                        if (n.Name == "standardoid")
                        {
                            node = n;
                            break;
                        }
                    }
                    if (node != null)
                    {
                        string s = null, e = null;
                        foreach (XmlNode attr in node.Attributes)
                        {
                            if (attr.Name == "prefix")
                            {
                                mPrefix = attr.Value;
                            }
                            if (attr.Name == "url")
                            {
                                mUrl = attr.Value;
                            }
                        }
                        foreach (XmlNode n in node.ChildNodes)
                        {
                            s = null;
                            e = null;
                            if (n.Name == "postfix")
                            {
                                foreach (XmlNode range in n.Attributes)
                                {
                                    if (range.Name == "start")
                                    {
                                        s = range.Value;
                                    }
                                    if (range.Name == "end")
                                    {
                                        e = range.Value;
                                    }
                                }
                            }
                            // Unlike GetRequest, loaded ranges are not checked against the prefix
                            // attribute.
                            if ((String.IsNullOrEmpty(e) == false) && (String.IsNullOrEmpty(s) == false))
                            {
                                mRanges.putRange(s, e);
                            }
                        }
                        // The prefix comes from the file's attribute, not from the file name.
                        if (!String.IsNullOrEmpty(mPrefix))
                        {
                            Console.WriteLine(mPrefix + " loaded");
                        }
                    }
                    else
                    {
                        mLastMessage = "Element 'standardoid' missing";
                    }
                }
                // Success is taken from mLastMessage alone, which was cleared at the start of this
                // method.
                if (String.IsNullOrEmpty(mLastMessage) == false)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Summary such as "cnt=42, src=local" when no URL is set, or the URL in place of
            /// "local" otherwise.
            /// </summary>
            public override string ToString()
            {
                ulong cnt = mRanges.getValuesCount();
                string s = "cnt=" + String.Format("{0}", cnt);
                if (String.IsNullOrEmpty(mUrl))
                {
                    s = s + ", src=local";
                }
                else
                {
                    s = s + ", src=" + mUrl;
                }

                return s;
            }
            #endregion
        }

        /// <summary>
        /// Sorted by prefix, which sets the order EnumPfx visits prefixes.
        /// </summary>
        public SortedDictionary<string, tReserved> mReservedRanges;

        /// <summary>
        /// Directory holding the ".range" files; paths are joined with a backslash.
        /// </summary>
        private string mStorageLocation;

        /// <summary>
        /// Restores a tReserved for each "*.range" file; an empty location skips the scan.
        /// </summary>
        private void Init()
        {
            try
            {
                if (String.IsNullOrEmpty(mStorageLocation) == false)
                {
                    // The search pattern may also match longer extensions, so the last token is
                    // compared with "range" below.
                    string[] fileArray = Directory.GetFiles(mStorageLocation, "*.range");
                    foreach (string a in fileArray)
                    {
                        // Splitting on backslash, slash (the separator Mono returns) and dot gives
                        // the file name as the last two tokens. For example, "dir\ABCD1234.range"
                        // or "dir/ABCD1234.range" yields "ABCD1234" and "range", so the prefix is
                        // the second-to-last token.
                        char[] stringSeparators = new char[] { '\\', '/', '.' };
                        string[] tokens = a.Split(stringSeparators);
                        if (tokens[tokens.Length - 1] == "range")
                        {
                            Restore(tokens[tokens.Length - 2]);
                        }
                    }
                }
            }
            catch (System.IO.IOException ioe)
            {
                Console.WriteLine(ioe.Message);

                // Only one specific HRESULT is rethrown out of the constructor; other I/O errors
                // and all other exceptions are printed and the pool keeps the prefixes restored
                // before the failure.
                int hr = Marshal.GetHRForException(ioe);
                if (hr == -2147024864)
                {
                    throw ioe;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// dn is stored before Init runs because Init and Restore read mStorageLocation.
        /// </summary>
        public CLbStandardOidPool(string dn)
        {
            mStorageLocation = dn;
            mReservedRanges = new SortedDictionary<string, tReserved>();
            Init();
        }

        /// <summary>
        /// Passes each prefix with its URL to e.Prc in key order and returns true as soon as one
        /// call returns true; false means all were visited.
        /// </summary>
        public bool EnumPfx(tEnumPfx e)
        {
            foreach (KeyValuePair<string, tReserved> p in mReservedRanges)
            {
                if (e.Prc(p.Value.mUrl, p.Key))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With a count of one, putRange, getRange and getJunk run one at a time, together with
        /// their save; the lock is released also when one of them throws. The other public
        /// methods do not take this lock.
        /// </summary>
        private SemaphoreSlim mLock = new SemaphoreSlim(1);

        /// <summary>
        /// True only for a prefix of exactly eight characters that is already in mReservedRanges.
        /// </summary>
        public bool checkPrefix(string prefix)
        {
            if (String.IsNullOrEmpty(prefix) == true)
            {
                return false;
            }
            if (prefix.Length != 8)
            {
                return false;
            }

			// When no key matches, FirstOrDefault gives a pair with a null key, which differs from
			// the non-empty prefix.
			var pref = mReservedRanges.FirstOrDefault(
				(KeyValuePair<string, tReserved> x) => { return x.Key == prefix; }
				);
			if (pref.Key != prefix)
			{
				return false;
			}
			return true;
		}

        /// <summary>
        /// Returns an empty set when the prefix is unknown.
        /// </summary>
        public CLbRangeSetString inspectRanges(string prefix, string s, string e)
        {
            CLbRangeSetString cnt = new CLbRangeSetString();

            // The free postfixes within s..e are returned and stay free, so nothing is saved.
            mLock.Wait();
            try
            {
                if (checkPrefix(prefix))
                {
                    cnt = mReservedRanges[prefix].mRanges.getRange(s, e, false);
                }
            }
            finally
            {
                mLock.Release();
            }

            return cnt;
        }

        /// <summary>
        /// Adds s..e to the prefix's free set and saves the file; an unknown prefix gives an empty
        /// set and no save.
        /// </summary>
        public CLbRangeSetString putRange(string prefix, string s, string e)
        {
            CLbRangeSetString cnt = new CLbRangeSetString();

            mLock.Wait();
            try
            {
                if (checkPrefix(prefix))
                {
                    cnt = mReservedRanges[prefix].mRanges.putRange(s, e);
                    Save(prefix);
                }
            }
            finally
            {
                mLock.Release();
            }

            return cnt;
        }

        /// <summary>
        /// Takes s..e out of the free set and saves the file; an unknown prefix gives an empty set
        /// and no save.
        /// </summary>
        public CLbRangeSetString getRange(string prefix, string s, string e)
        {
            CLbRangeSetString cnt = new CLbRangeSetString();

            mLock.Wait();
            try
            {
                if (checkPrefix(prefix))
                {
                    cnt = mReservedRanges[prefix].mRanges.getRange(s, e);
                    Save(prefix);
                }
            }
            finally
            {
                mLock.Release();
            }

            return cnt;
        }

        /// <summary>
        /// Takes count postfixes from the free set through mRanges.getJunk and saves the file; an
        /// unknown prefix gives an empty set.
        /// </summary>
        public CLbRangeSetString getJunk(string prefix, long count)
        {
            CLbRangeSetString cnt = new CLbRangeSetString();

            mLock.Wait();
            try
            {
                if (checkPrefix(prefix))
                {
                    cnt = mReservedRanges[prefix].mRanges.getJunk(count);
                    Save(prefix);
                }
            }
            finally
            {
                mLock.Release();
            }

            return cnt;
        }

        /// <summary>
        /// Returns false for a null or empty prefix, a prefix not eight characters long, or a
        /// failure to open its file; an existing prefix returns true unchanged, keeping its old
        /// URL.
        /// </summary>
        public bool createPrefix(string prefix, string url)
        {
            if (String.IsNullOrEmpty(prefix) == true)
            {
                return false;
            }
            if (prefix.Length != 8)
            {
                return false;
            }
            var pref = mReservedRanges.FirstOrDefault((KeyValuePair<string, tReserved> x) => { return x.Key == prefix; });
            // An empty key here means no entry matched.
            if (String.IsNullOrEmpty(pref.Key))
            {
                tReserved r = null;
                try
                {
                    // Opens or creates "<prefix>.range"; an existing file's contents are not read
                    // and are overwritten by SaveToXml below.
                    r = new tReserved(mStorageLocation, prefix, url);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    r = null;
                }
                if (r != null)
                {
                    mReservedRanges.Add(prefix, r);
                    // Writes the new entry with no ranges so the file is valid for the next
                    // Restore.
                    r.SaveToXml();
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Always returns true, whether or not the prefix existed.
        /// </summary>
        public bool deletePrefix(string prefix)
        {
			if (checkPrefix(prefix))
			{
				tReserved o = mReservedRanges[prefix];

				// The entry is removed and its stream closed before Forget renames the file, so
				// the rename does not run against the handle this pool holds open.
				mReservedRanges.Remove(prefix);
				o.Dispose();
				Forget(prefix);
			}
			return true;
        }

        /// <summary>
        /// Fetches count postfixes from the service and saves them; returns false for an unknown
        /// prefix or a prefix without URL, while a failed request throws out of GetRequest before
        /// any save.
        /// </summary>
        public bool allocatePostfix(string prefix, int count)
        {
			if (checkPrefix(prefix))
			{
				// GetRequest returns false only when no URL is set, so the message printed below
				// is the one left from earlier calls.
				if (mReservedRanges[prefix].GetRequest(count))
				{
					Save(prefix);
					return true;
				}
				Console.WriteLine(mReservedRanges[prefix].mLastMessage);
				return false;
			}
			return false;
		}

        /// <summary>
        /// Hands all free ranges of the prefix back to the service and saves the shrunken set;
        /// returns false for an unknown prefix or one without URL.
        /// </summary>
        public bool releasePostfixes(string prefix)
        {
			if (checkPrefix(prefix))
			{
				try
				{
					if (mReservedRanges[prefix].PutBackRequest())
					{
						Save(prefix);
						return true;
					}
				}
				catch
				{
					// The ranges handed back before the failure are gone from memory, so the
					// file must lose them too.
					Save(prefix);
					throw;
				}
				Console.WriteLine(mReservedRanges[prefix].mLastMessage);
				return false;
			}
			return false;
		}

        /// <summary>
        /// Caller must have checked the prefix; an unknown one throws from the dictionary lookup.
        /// </summary>
        private void Save(string prefix)
        {
            tReserved r = mReservedRanges[prefix];
            r.SaveToXml();
        }

        /// <summary>
        /// Renames "&lt;prefix&gt;.range" to "&lt;prefix&gt;.rabak" so Init no longer restores it.
        /// </summary>
        private void Forget(string prefix)
        {
            string filename, bakFilename;
            filename = mStorageLocation + "\\" + prefix + ".range";
            bakFilename = mStorageLocation + "\\" + prefix + ".rabak";
            try
            {
                // If the rename fails, for example because a ".rabak" file already exists, the
                // message is printed and the ".range" file stays, so a later pool on the same
                // directory restores the prefix again.
                File.Move(filename, bakFilename);
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Loads one prefix file and adds it to the pool; a file that fails to load is reported and
        /// its stream closed.
        /// </summary>
        private void Restore(string prefix)
        {
            // This constructor leaves mPrefix empty; LoadFromXml sets it from the file, while the
            // dictionary key is the prefix taken from the file name.
            tReserved r = new tReserved(mStorageLocation, prefix);
            if (r.LoadFromXml() == true)
            {
                var pref = mReservedRanges.FirstOrDefault((KeyValuePair<string, tReserved> x) => { return x.Key == prefix; });
                // A prefix already present has its old entry disposed and replaced by the newly
                // loaded one.
                if (pref.Key != prefix)
                {
                    mReservedRanges.Add(prefix, r);
                }
                else
                {
                    mReservedRanges[prefix].Dispose();
                    mReservedRanges[prefix] = r;
                }
            }
            else
            {
                Console.WriteLine(prefix + " error: " + r.mLastMessage);
                r.Dispose();
            }
        }
    }
}
